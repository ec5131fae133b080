/*
 * Value key pairing a test with a durable scope id: equality compares both parts with Equals and
 * the hash XORs their hashes, so equal pairs hash alike.
 */
using nCrunch.Common;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
	public struct RdiTestScope
	{
		public RdiTestScope(TestName test, RdiScopeDurableId scopeId)
		{
			Test = test;
			ScopeId = scopeId;
		}

		public TestName Test { get;  }
		public RdiScopeDurableId ScopeId { get;  }

		public override bool Equals(object obj)
		{
			// Null or a boxed value of any other type is never equal.
			if (!(obj is RdiTestScope)) return false;

			RdiTestScope other = (RdiTestScope)obj;

			return Equals(other);
		}

		public bool Equals(RdiTestScope other)
		{
			if (!other.Test.Equals(Test)) return false;
			if (!other.ScopeId.Equals(ScopeId)) return false;

			return true;
		}

		public override int GetHashCode()
		{
			return Test.GetHashCode() ^ ScopeId.GetHashCode();
		}
	}
}
