/*
 * Pairs the id issued by the owning catalog with the variable's parameters. The constructor first
 * writes the name into the given parameters, then stores a VariableCatalogEntryParameters built
 * from them. Both readonly fields are data members.
 */
using System.Runtime.Serialization;
using AutoMate.Resources.VariableEngine;

namespace AutoMate.VariableEngine
    {
    [DataContract]
    [KnownType(typeof(VariableCatalogEntryParameters))]
    [KnownType(typeof(DatasetVariableCatalogEntryParameters))]
    public class VariableCatalogEntry
        {
        [DataMember]
        public readonly uint CatalogEntryId;

        [DataMember]
        public readonly VariableCatalogEntryParameters Properties;

        public VariableCatalogEntry(uint CatalogEntryId, string VariableName, VariableCatalogEntryParameters Parameters)
            {
            this.CatalogEntryId = CatalogEntryId;
            Parameters.Name = VariableName;
            this.Properties = new VariableCatalogEntryParameters(Parameters);
            }

        }
    }
