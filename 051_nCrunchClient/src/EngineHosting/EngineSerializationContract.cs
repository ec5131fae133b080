/*
 * Builds the static serialization contract for shared events. It collects every SharedEvent
 * subclass from three assemblies, adds three explicit UI and error types, and pairs the list with
 * HostedEngine. Static field initialisers run in textual order, so ContractEventTypes must stay
 * declared before Contract, or Contract would see null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Client.Model;
using nCrunch.Client.UI.EngineState;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Serialization;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Client.TestHarness;

namespace nCrunch.Client.EngineHosting
{
    public static class EngineSerializationContract
    {
        public static readonly Type[] ContractEventTypes = getContractTypesFromAssembly(typeof (EngineSerializationContract).Assembly)
            .Concat(getContractTypesFromAssembly(typeof (Snapshot).Assembly))
            .Concat(getContractTypesFromAssembly(typeof (ErrorHandler).Assembly))
            .Concat(new[]
            {
                typeof (UINamespace),
                typeof (UICategory),
                typeof (GlobalError)
            }).ToArray();

        private static IList<Type> getContractTypesFromAssembly(Assembly assembly)
        {
            var list = new List<Type>();
            // GetTypes returns every type in the assembly. IsSubclassOf excludes SharedEvent
            // itself but includes indirect subclasses, such as those derived through
            // RiderSharedEvent.
            foreach (var type in assembly.GetTypes())
            {
                if (type.IsSubclassOf(typeof (SharedEvent)))
                    list.Add(type);
            }
            return list;
        }

        public static readonly SerializationContract Contract = new(ContractEventTypes, new Type[] { typeof(HostedEngine) }, true);

    }
}
