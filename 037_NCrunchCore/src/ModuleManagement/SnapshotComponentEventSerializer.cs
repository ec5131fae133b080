/*
 * Writes snapshot component event sets to a binary stream and reads them back: a presence flag,
 * then for each event a handler count followed by each handler's target object. A delegate can be
 * written only if its target is a SnapshotComponentEventHandler and it equals the method that
 * target exposes for that event. On reading, the target object is rebuilt and asked for the same
 * method to recreate the delegate. Each Serialize method and its Deserialize partner must visit
 * the same events in the same order with the same selector, or the stream goes out of step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using nCrunch.Common.Serialization;
using nCrunch.Compiler;

namespace nCrunch.Core.ModuleManagement
{
    public class SnapshotComponentEventSerializer
    {
        public static void SerializeCoreEvents(SerializationContext context, CoreSnapshotComponentEventSet events)
        {
            // A null set is written as a lone false flag, so DeserializeCoreEvents returns null
            // instead of an empty set.
            context.Writer.Write(events != null);

            if (events == null)
                return;

            // The order of these calls is the order in which DeserializeCoreEvents reads the
            // events back.
            serializeHandlers(context, events.OnPrepareRuntimeEnvironmentProcessLoadParameters, target => target.PrepareRuntimeEnvironmentProcessLoadParametersHandler);
            serializeHandlers(context, events.OnProcessBuildOutput, target => target.ProcessBuildOutputHandler);
        }

        public static CoreSnapshotComponentEventSet DeserializeCoreEvents(DeserializationContext context)
        {
            if (!context.Reader.ReadBoolean())
                return null;

            return new CoreSnapshotComponentEventSet
            {
                OnPrepareRuntimeEnvironmentProcessLoadParameters = (CoreSnapshotComponentEventSet.OnPrepareRuntimeEnvironmentProcessLoadParametersDelegate)deserializeHandlers(context, target => target.PrepareRuntimeEnvironmentProcessLoadParametersHandler),
                OnProcessBuildOutput = (CoreSnapshotComponentEventSet.OnProcessBuildOutputDelegate)deserializeHandlers(context, target => target.ProcessBuildOutputHandler)
            };
        }

        public static void SerializeBuildTimeEvents(SerializationContext context, BuildTimeSnapshotComponentEventSet events)
        {
            context.Writer.Write(events != null);

            if (events == null)
                return;

            serializeHandlers(context, events.OnPrepareProjectForBuild, target => target.PrepareProjectForBuildHandler);
        }

        public static BuildTimeSnapshotComponentEventSet DeserializeBuildTimeEvents(DeserializationContext context)
        {
            if (!context.Reader.ReadBoolean())
                return null;

            return new BuildTimeSnapshotComponentEventSet
            {
                OnPrepareProjectForBuild = (BuildTimeSnapshotComponentEventSet.OnPrepareProjectForBuildDelegate)deserializeHandlers(context, target => target.PrepareProjectForBuildHandler)
            };
        }

        private static void serializeHandlers(SerializationContext context, Delegate handlers, Func<SnapshotComponentEventHandler, Delegate> getHandler)
        {
            // A null event is written as a count of 0, the same as an event with no handlers.
            var invocationList = handlers?.GetInvocationList() ?? new Delegate[0];

            context.Writer.Write(invocationList.Length);

            foreach (var handler in invocationList)
            {
                // Delegate equality needs the same target and the same method, so lambdas, static
                // methods or any other method on the handler are rejected rather than written.
                if (!(handler.Target is SnapshotComponentEventHandler instance) || !handler.Equals(getHandler(instance)))
                    throw new SerializationException("The snapshot callback is not a supported network operation");

                // Only the handler object goes into the stream; which of its methods to bind is
                // implied by the event's position.
                context.Serializer.SerializeKnownType<SnapshotComponentEventHandler>(context, instance, true);
            }
        }

        private static Delegate deserializeHandlers(DeserializationContext context, Func<SnapshotComponentEventHandler, Delegate> getHandler)
        {
            var handlersCount = context.Reader.ReadInt32();

            // A count of 0 gives an empty loop and a null delegate below.
            if (handlersCount < 0)
                throw new SerializationException("The snapshot callback count cannot be negative");

            var handlers = new List<Delegate>();

            for (var i = 0; i < handlersCount; i++)
            {
                var sourceHandler = context.Serializer.DeserializeKnownType<SnapshotComponentEventHandler>(context, true);
                // A null object, or a handler that returns no delegate for this event, ends the
                // read with an exception.
                var delegateHandler = sourceHandler == null ? null : getHandler(sourceHandler);

                if (delegateHandler == null)
                    throw new SerializationException("The snapshot handler does not support this network operation");
                
                handlers.Add(delegateHandler);
            }

            // Delegate.Combine of an empty array returns null, so an event with 0 handlers comes
            // back null; the caller's cast of null is valid.
            return Delegate.Combine(handlers.ToArray());
        }
    }
}
