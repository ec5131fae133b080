/*
 * Links a content member to its component for the client model and orders instances by member id;
 * only the component and id are cached for serialization, while the live member and the test set
 * are not serialized.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.Serialization;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
	[Serializable]
	public class ModelContentMember : IComparable
	{
		[CacheForSerialization]
		private ModelComponent _component;

		[CacheForSerialization]
		private MemberId _memberId;

		[NonSerialized]
		public ContentMember _contentMember;

		[NonSerialized]
		private HashSet<ModelTest> _testsUsingThisMember;

		public ModelContentMember(ModelComponent component, ContentMember contentMember)
		{
			_component = component;
			_contentMember = contentMember;

			// Copied so the id survives serialization after the live member is dropped.
			_memberId = contentMember.Id;
		}

		public MemberId Id
		{
			get { return _memberId; }
		}

		public ModelComponent Component
		{
			get { return _component; }
		}

		public ContentMember ContentMember
		{
			get => _contentMember;
			set => _contentMember = value;
		}

		public HashSet<ModelTest> TestsUsingThisMember
		{
			get
			{
				// Created on first use, since this field is null after deserialization.
				if (_testsUsingThisMember == null)
					_testsUsingThisMember = new HashSet<ModelTest>();

				return _testsUsingThisMember;
			}
		}

		public int CompareTo(object obj)
		{
			var item = obj as ModelContentMember;
			// Null or other types make this instance sort after them.
			if (item == null)
				return 1;

			return Id.CompareTo(item.Id);
		}
	}
}
