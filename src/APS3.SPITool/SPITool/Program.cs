/*
 * Console front end that hosts APSService in the same process and connects to it over net.tcp on
 * the loopback address. OpenService builds the host and the client from one binding, so both ends
 * agree. Main then reads one command per input line and prints either the result or the message of
 * whatever was thrown, until input ends. Program itself is the callback object and prints each
 * progress percentage.
 */
using System;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using APSCommonUtils.Interfaces;
using APSCommonUtils.SpiUtils;

namespace SPITool
{
    public class Program : IAPSServiceDuplexCallback
    {
        public const string SERVICE_ADDRESS = "net.tcp://localhost:8733/APSService";
        private const string LISTEN_ADDRESS = "net.tcp://127.0.0.1:8733/APSService";
        private const string OK = "OK";

        public static IAPSServiceDuplex OpenService(IAPSServiceDuplexCallback progressCallback)
        {
            var binding = new NetTcpBinding(SecurityMode.None);
            // Exact keeps the TCP listener on the listen address's host only, rather than on every
            // interface, so other machines cannot connect. The tests check this for each
            // non-loopback IPv4 address.
            binding.HostNameComparisonMode = HostNameComparisonMode.Exact;
            var host = new ServiceHost(typeof(APSService));
            host.AddServiceEndpoint(typeof(IAPSServiceDuplex), binding, SERVICE_ADDRESS, new Uri(LISTEN_ADDRESS));
            host.Open();
            // Callbacks such as UpdateProgress_D are dispatched to progressCallback through this
            // instance context.
            var factory = new DuplexChannelFactory<IAPSServiceDuplex>(new InstanceContext(progressCallback), binding, SERVICE_ADDRESS);
            return factory.CreateChannel();
        }

        public void UpdateProgress_D(int processPercentage)
        {
            Console.WriteLine(processPercentage + "%");
        }

        public static void Main()
        {
            var client = OpenService(new Program());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (args.Length == 0)
                {
                    continue;
                }
                try
                {
                    Console.WriteLine(RunCommand(client, args));
                }
                catch (Exception ex)
                {
                    // A missing argument, bad hex, an unknown chip name and a service fault all
                    // end up here, so one bad line never stops the loop.
                    Console.WriteLine(ex.Message);
                }
            }
        }

        private static string RunCommand(IAPSServiceDuplex client, string[] args)
        {
            switch (args[0])
            {
                case "init":
                    // The syntax is init <hex id> <chip> [serial], for example init EF3010 FLASH_0
                    // APS3000B. The chip comes before the serial here, the reverse of the call's
                    // parameter order.
                    client.InitSpiChannel_D(uint.Parse(args[1], NumberStyles.HexNumber), args.Length > 3 ? args[3] : null, ToChip(args[2]));
                    return OK;
                case "erase":
                    client.Erase_D(ToChip(args[1]));
                    return OK;
                case "blank":
                    return client.Blank_D(ToChip(args[1])).ToString();
                case "burn":
                    client.Burn_D(ToChip(args[1]), args[2]);
                    return OK;
                case "verify":
                    return client.Verify_D(ToChip(args[1]), args[2]).ToString();
                case "dump":
                    client.Dump_D(ToChip(args[1]), args[2]);
                    return OK;
                case "optburn":
                    client.OptimizationBurn_D(ToChip(args[1]), args[2]);
                    return OK;
                case "writeread":
                    // Each pair of hex digits becomes one byte, so "9F" gives {0x9F], and an odd
                    // trailing digit is dropped by the integer division. Against the stub driver,
                    // "writeread 9F 3" prints "EF 30 10".
                    var wBytes = Enumerable.Range(0, args[1].Length / 2)
                        .Select(i => byte.Parse(args[1].Substring(i * 2, 2), NumberStyles.HexNumber)).ToArray();
                    return BitConverter.ToString(client.WriteReadBytes_D(wBytes, int.Parse(args[2]))).Replace('-', ' ');
                case "fpgareset":
                    client.FpgaReset_D();
                    return OK;
                case "close":
                    client.Close_D();
                    return OK;
                default:
                    return "Unknown command: " + args[0];
            }
        }

        private static FlashChip ToChip(string name)
        {
            // Parsing is case-sensitive: FLASH_0 works and flash_0 throws. Numeric text is also
            // accepted, so "1" gives FLASH_0 and "7" gives an undefined value.
            return (FlashChip)Enum.Parse(typeof(FlashChip), name);
        }
    }
}
