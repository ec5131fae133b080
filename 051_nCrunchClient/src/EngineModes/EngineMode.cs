/*
 * Holds an engine mode: its identity plus a dictionary of setting values it overrides, keyed by
 * setting id. The binary Serialize and Deserialize methods write and read only the identity. Clone
 * gives a copy whose dictionary can change without touching the original.
 */
using System.Collections.Generic;
using nCrunch.Common.Serialization;
using Newtonsoft.Json;

namespace nCrunch.Client.EngineModes
{
    public class EngineMode
    {
        public EngineMode(EngineModeId id)
        {
            Id = id;
            // Starts with an empty override map, so callers never see a null dictionary after
            // construction.
            OverriddenSettingValuesBySettingId = new Dictionary<string, object>();
        }

        /// <summary>
        /// Writes only Id: the name string and then the scope as an int. The overrides are not part
        /// of this binary form.
        /// </summary>
        public void Serialize(SerializationContext context)
        {
            context.Writer.Write(Id.Name);
            context.Writer.Write((int)Id.Scope);
        }

        public void Deserialize(DeserializationContext context)
        {
            // Reads in the same order Serialize writes, name then Int32 scope, and replaces Id;
            // the override dictionary keeps whatever it held before.
            Id = new EngineModeId(context.Reader.ReadString(), (EngineModeScope) context.Reader.ReadInt32());
        }

        public EngineModeId Id
        {
            get;
            set;
        }

        public Dictionary<string, object> OverriddenSettingValuesBySettingId
        {
            get;
            set;
        }

        /// <summary>
        /// The new dictionary copies the key/value pairs, so later adds or removes are independent,
        /// but the values themselves are shared with the original.
        /// </summary>
        public EngineMode Clone()
        {
            return new EngineMode(Id)
            {
                OverriddenSettingValuesBySettingId = new Dictionary<string, object>(OverriddenSettingValuesBySettingId),
            };
        }
    }
}
