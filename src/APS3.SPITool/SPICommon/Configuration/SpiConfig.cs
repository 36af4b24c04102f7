/*
 * Holds the flash chip descriptions read from an XML file: a list of flash types, each with its
 * sizes and the one-byte SPI command codes for that chip. LoadConfiguration deserializes the file
 * and stores the result as the shared static instance, which GetInstance later returns. If
 * GetInstance is called before any load, it creates an empty instance whose SpiFlashTypes list is
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using log4net;

namespace SPICommon.Configuration
{
    [Serializable]
    public class SpiConfig
    {
        private static ILog _logger = LogManager.GetLogger(typeof(SpiConfig));

        private static SpiConfig _spiConfig;

        public List<FlashType> SpiFlashTypes { get; set; }

        public static SpiConfig GetInstance()
        {
            return  _spiConfig ?? (_spiConfig = new SpiConfig());
        }

        public static SpiConfig LoadConfiguration(string fullPath)
        {
            var reader = XmlReader.Create(fullPath);
            var serializer = new XmlSerializer(typeof(SpiConfig));
            _spiConfig = serializer.Deserialize(reader) as SpiConfig;
            return _spiConfig;
        }

        [Serializable]
        public class FlashType
        {
            /// <summary>
            /// Matched against the chip id passed to SpiBurner.InitSpiChannel; ChipSize, PageSize
            /// and BlockSize are used there as byte counts.
            /// </summary>
            public uint FlashId { get; set; }
            public string FlashName { get; set; }
            public uint ChipSize { get; set; }
            public int PageSize { get; set; }
            public int BlockSize { get; set; }
            public FlashCommands CommandsTable { get; set; }
        }

        [Serializable]
        public class FlashCommands
        {
            public byte Write { get; set; }
            public byte FastRead { get; set; }
            public byte Read { get; set; }
            public byte BlockErase { get; set; }
            public byte ChipErase { get; set; }
            public byte WriteEnable { get; set; }
            public byte WriteDisable { get; set; }
            public byte ReadStatus { get; set; }
            public byte WriteStatus { get; set; }
        }
    }
}
