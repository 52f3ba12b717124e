// Replacement for Microsoft.Xrm.Client (not served by any package registry): the organization
// service of a CrmConnection, reached over WCF with the SDK's own service contract.
namespace Microsoft.Xrm.Client.Services
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.Xml;

    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;

    public class OrganizationService : IOrganizationService
    {
        /// <summary>
        /// Where an organization serves its SOAP endpoint, below the organization url.
        /// </summary>
        private const string ServicePath = "/XRMServices/2011/Organization.svc";

        private readonly IOrganizationService channel;

        public OrganizationService(CrmConnection connection)
        {
            // The resolver finds the message types by name only in the assemblies already loaded.
            GC.KeepAlive(typeof(ExportSolutionRequest).Assembly);

            // Only a plain BasicHttpBinding to the SOAP endpoint is built, so unlike the SDK's
            // service there is no claims or online sign-in. Its security mode stays at the default
            // of None, under which the Windows credential set below is not used to authenticate.
            BasicHttpBinding binding = new BasicHttpBinding()
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                ReaderQuotas = XmlDictionaryReaderQuotas.Max
            };

            if (connection.Timeout.HasValue)
            {
                binding.SendTimeout = connection.Timeout.Value;
                binding.ReceiveTimeout = connection.Timeout.Value;
            }

            ChannelFactory<IOrganizationService> factory = new ChannelFactory<IOrganizationService>(binding, new EndpointAddress(connection.ServiceUri.AbsoluteUri.TrimEnd('/') + ServicePath));

            factory.Credentials.Windows.ClientCredential = connection.ClientCredentials;

            // Mono ignores the contract's own known-type behaviour, so each operation gets a
            // serializer that resolves the SDK's message and entity types by their contract names.
            foreach (OperationDescription operation in factory.Endpoint.Contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new KnownTypesSerializerBehavior(operation));
            }

            this.channel = factory.CreateChannel();
        }

        public Guid Create(Entity entity)
        {
            return this.channel.Create(entity);
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return this.channel.Retrieve(entityName, id, columnSet);
        }

        public void Update(Entity entity)
        {
            this.channel.Update(entity);
        }

        public void Delete(string entityName, Guid id)
        {
            this.channel.Delete(entityName, id);
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            return this.channel.Execute(request);
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            this.channel.Associate(entityName, entityId, relationship, relatedEntities);
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            this.channel.Disassociate(entityName, entityId, relationship, relatedEntities);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            return this.channel.RetrieveMultiple(query);
        }

        private class KnownTypesSerializerBehavior : DataContractSerializerOperationBehavior
        {
            public KnownTypesSerializerBehavior(OperationDescription operation)
                : base(operation)
            {
            }

            public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
            {
                return new DataContractSerializer(type, name, ns, knownTypes, int.MaxValue, false, false, null, new KnownTypesResolver());
            }

            public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes)
            {
                return new DataContractSerializer(type, name, ns, knownTypes, int.MaxValue, false, false, null, new KnownTypesResolver());
            }
        }
    }
}
