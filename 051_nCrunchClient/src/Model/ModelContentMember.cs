/*
 * Wraps one content member of a component so it can be serialized, sorted by member id and linked
 * to the tests that use it.
 */
namespace nCrunch.Client.Model
{
	using System;
	using System.Collections.Generic;
	using nCrunch.Common.Serialization;
	using nCrunch.Core;
	using nCrunch.Core.ProjectItems;
	using nCrunch.TestExecution;
	using nCrunch.Common;
	using nCrunch.Common.IO;

	[Serializable]
	public class ModelContentMember : IComparable
	{
		[CacheForSerialization]
		private ModelComponent _component;
		[CacheForSerialization]
		private MemberId _memberId;
		/// <summary>
		/// Not serialized, so after deserialization this is null until the setter assigns it; the
		/// id is kept separately in _memberId so Id still works.
		/// </summary>
		[NonSerialized]
		public ContentMember _contentMember;
		[NonSerialized]
		private HashSet<ModelTest> _testsUsingThisMember;

		public ModelContentMember(ModelComponent component, ContentMember contentMember)
		{
			_component = component;
			_contentMember = contentMember;
			_memberId = contentMember.Id;
		}

		public MemberId Id => _memberId;

		public ModelComponent Component => _component;

		public ContentMember ContentMember
		{
			get { return _contentMember; }
			set { _contentMember = value; }
		}

		/// <summary>
		/// Created on first read, so a deserialized instance gets a fresh empty set.
		/// </summary>
		public HashSet<ModelTest> TestsUsingThisMember => _testsUsingThisMember ?? (_testsUsingThisMember = new HashSet<ModelTest>());

		public int CompareTo(object obj)
		{
			var other = obj as ModelContentMember;
			// A null argument or any other type makes this instance sort after it.
			if (other == null)
				return 1;

			return Id.CompareTo(other.Id);
		}
	}
}
