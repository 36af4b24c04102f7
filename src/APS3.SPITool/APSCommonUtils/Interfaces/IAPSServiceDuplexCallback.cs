/*
 * The client side of the duplex contract, which receives one-way progress percentages.
 */
using System.ServiceModel;

namespace APSCommonUtils.Interfaces
{
    public interface IAPSServiceDuplexCallback
    {
        [OperationContract(IsOneWay = true)]
        void UpdateProgress_D(int processPercentage);
    }
}
