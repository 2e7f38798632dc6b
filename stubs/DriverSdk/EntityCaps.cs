// Stand-in for the driver SDK capabilities tree (XmlInterface.EntityCaps): an entity, its parameters and its sub-entities.
using System;
using System.Collections.Generic;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;

namespace Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface
{
    /// <summary>
    /// Capabilities of one entity (unit, encoder, stream, PTZ motor, pin, ...).
    /// </summary>
    public class EntityCaps
    {
        public EntityCaps()
        {
            Name = string.Empty;
            Params = new ParamValuePairContainer();
            InternalParams = new ParamValuePairContainer();
            SubEntities = new List<EntityCaps>();
        }

        public Guid Guid { get; set; }

        public string Name { get; set; }

        public EntityType Type { get; set; }

        /// <summary>
        /// Zero based index of the entity among the entities of its type (e.g. the PTZ motor number).
        /// </summary>
        public int NumberZeroBased { get; set; }

        /// <summary>
        /// Parameters published by the unit.
        /// </summary>
        public ParamValuePairContainer Params { get; set; }

        /// <summary>
        /// Parameters kept for the driver itself (not published as capabilities).
        /// </summary>
        public ParamValuePairContainer InternalParams { get; set; }

        public List<EntityCaps> SubEntities { get; set; }

        /// <summary>
        /// The direct sub-entities of the given type.
        /// </summary>
        public List<EntityCaps> GetSubEntityCapsList(EntityType type)
        {
            if (SubEntities == null)
            {
                return new List<EntityCaps>();
            }

            return SubEntities.FindAll(entity => entity != null && entity.Type == type);
        }

        public override string ToString()
        {
            return Type + ": " + Name;
        }
    }
}
