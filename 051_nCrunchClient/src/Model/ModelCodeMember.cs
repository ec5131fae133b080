/*
 * Wraps a code member of a model component for the client model and can be serialized without the
 * member itself. One built from a CodeMember reads its content and file path live from it. One
 * built from an id, or restored by Deserialize, has no CodeMember and no file path. It returns the
 * content cached from serialized data until ClearCachedContent drops it.
 */
using System;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    [RequiresTypeForSerialization(typeof(ModelComponent))]
    [RequiresTypeForSerialization(typeof(MemberId))]
    public class ModelCodeMember : IComparable, ISelfSerializable
    {
        private string _content;

        public ModelCodeMember(ModelComponent component, CodeMember codeMember)
        {
            CodeMember = codeMember;
            Id = codeMember.Id;
            Component = component;
        }

        public ModelCodeMember(ModelComponent component, MemberId id)
        {
            Component = component;
            Id = id;
        }

        public CodeMember CodeMember { get; set; }
	    public ModelComponent Component { get; private set; }
        public MemberId Id { get; set; }
        public FilePath FilePath => CodeMember?.FilePath;
        public string Content => CodeMember != null ? CodeMember.Content : _content;

        public void ClearCachedContent()
        {
            // After clearing, a member with no CodeMember returns null content.
            _content = null;
        }

        public void Serialize(SerializationContext context)
        {
            context.Serializer.SerializeKnownType<MemberId>(context, Id, true, false);
            context.Serializer.SerializeKnownType<ModelComponent>(context, Component, true, false);
            // Content is what gets written, so when a CodeMember is attached its current text is
            // written. The CodeMember itself is never serialized.
            context.Serializer.SerializeKnownType<string>(context, Content, false, false);
        }

        public void Deserialize(DeserializationContext context)
        {
            Id = context.Serializer.DeserializeKnownType<MemberId>(context, true, false);
            Component = context.Serializer.DeserializeKnownType<ModelComponent>(context, true, false);
            // The content is read back into the cache field only, because CodeMember stays unset
            // after deserializing.
            _content = context.Serializer.DeserializeKnownType<string>(context, false, false);
        }

        public int CompareTo(object obj)
        {
            // Orders members by their Id: the same instance compares equal, and any object that
            // is not a code member reports greater.
            return ReferenceEquals(obj, this) ? 0 : obj is ModelCodeMember other ? Id.CompareTo(other.Id) : 1;
        }

        public override string ToString()
        {
            return $"ModelCodeMember:{Id}";
        }
    }
}
