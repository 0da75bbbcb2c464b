using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens the service T over a session at net.tcp://{hostAndPort}/{serviceName}.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string hostAndPort, string serviceName)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress(string.Format("net.tcp://{0}/{1}", hostAndPort, serviceName)));
            KnownTypesOperationBehavior.Apply(factory.Endpoint);
            Channel = factory.CreateChannel();
        }
    }

    /// <summary>
    /// Mono's WCF hands [ServiceKnownType] to the serializer of async operations only, so an
    /// object[] inside an object-typed member fails there; this hands the KnownTypes of the
    /// contract's operations to every operation's serializer (AS_GetProviderNames declares none
    /// of its own, yet returns an object[]).
    /// </summary>
    public class KnownTypesOperationBehavior : DataContractSerializerOperationBehavior
    {
        private readonly IList<Type> contractKnownTypes;

        public KnownTypesOperationBehavior(OperationDescription operation, IList<Type> contractKnownTypes) : base(operation)
        {
            this.contractKnownTypes = contractKnownTypes;
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return base.CreateSerializer(type, name, ns, knownTypes.Union(contractKnownTypes).ToList());
        }

        public static void Apply(ServiceEndpoint endpoint)
        {
            List<Type> contractKnownTypes = endpoint.Contract.Operations.SelectMany(operation => operation.KnownTypes).Distinct().ToList();
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new KnownTypesOperationBehavior(operation, contractKnownTypes));
            }
        }
    }
}
