using System.ServiceModel;
using System.ServiceModel.Description;

namespace SOS.Contracts.Shared
{
    public static class ChannelFactoryExtensions
    {
        /// <summary>
        /// Lets every operation of the factory's contract read object graphs of up to that many items.
        /// </summary>
        public static void SetMaxObjectItemsInGraph(this ChannelFactory factory, int maxItems)
        {
            foreach (var operation in factory.Endpoint.Contract.Operations)
            {
                var behavior = operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
                if (behavior != null)
                    behavior.MaxItemsInObjectGraph = maxItems;
            }
        }
    }
}
