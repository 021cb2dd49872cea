// Plain stand-in for the engine's WCF support: it generates no service contracts from packages, so
// a configured service is looked up by its type name among the loaded assemblies.
namespace VTS2.Core.Utils.ServiceModel
{
    using System;
    using System.Linq;
    using System.ServiceModel.Configuration;

    using VTS2.Core.Blocks.Service;

    /// <summary>
    /// Builds service types from contract descriptions.
    /// </summary>
    public static class ContractGenerator
    {
        /// <summary>
        /// A service's contract as read from the configuration.
        /// </summary>
        public class ServiceDescription
        {
        }

        /// <summary>
        /// The stand-in generates nothing and gives the seed type.
        /// </summary>
        public static Type GenerateService(ServiceDescription a_description)
        {
            return typeof(ServiceContractSeed);
        }
    }

    /// <summary>
    /// Reads service contracts from the configuration.
    /// </summary>
    public static class WcfServiceConfiguration
    {
        /// <summary>
        /// null: the stand-in reads no contract data.
        /// </summary>
        public static ContractGenerator.ServiceDescription TryReadMutateServiceElement(ServiceElement a_element)
        {
            return null;
        }
    }

    /// <summary>
    /// Finds service types.
    /// </summary>
    public static class WcfEndpoints
    {
        /// <summary>
        /// The type of that full name among the loaded assemblies, else null.
        /// </summary>
        public static Type TryFindServiceType(string a_fullName)
        {
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(a_fullName, false)).FirstOrDefault(t => t != null);
        }
    }
}

namespace VTS2.Core.Blocks.Service
{
    using System.ServiceModel;

    /// <summary>
    /// The type a generated service is hosted as; hosted as a single instance.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ServiceContractSeed
    {
    }
}
