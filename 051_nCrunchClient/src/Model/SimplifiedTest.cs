/*
 * Captures a compact snapshot of a ModelTest for display and comparison: its name, friendly
 * display name and seven state flags packed into one integer. Flags are read back by masking
 * single bits, and Status combines them into one ModelTestStatus. Serialize and Deserialize carry
 * the same three fields in the same order.
 */
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.Serialization;

namespace nCrunch.Client.Model
{
	[RequiresTypeForSerialization(typeof(TestName))]
	[RequiresTypeForSerialization(typeof(FormattedText))]
	public struct SimplifiedTest : ISelfSerializable
	{
		private TestName _testName;
		private FormattedText _displayName;
		private int _testState;

		public SimplifiedTest(ModelTest test)
			: this()
		{
			TestExecutionOutput executionOutput = test.ExecutionOutput;
			// Each flag uses its own bit (1 run, 2 fail, 4 ignored, 8 out of date, 16 executing,
			// 32 prioritised, 64 pinned), so XOR here gives the same result as OR; a run, failed,
			// pinned test packs to 1 ^ 2 ^ 64 = 67.
			_testState = (((executionOutput != null) ? 1 : 0)
				^ ((executionOutput != null && executionOutput.IsFail) ? 2 : 0)
				^ (test.IsIgnored ? 4 : 0)
				^ (test.IsOutOfDate.Value ? 8 : 0)
				^ (test.IsExecuting ? 16 : 0)
				^ (test.IsPrioritised.Value ? 32 : 0)
				^ (test.IsPinned ? 64 : 0));
			_displayName = null;
			_displayName = test.FriendlyDisplayName;
			_testName = test.TestName;
		}

		public void Serialize(SerializationContext context)
		{
			context.Serializer.SerializeKnownType<TestName>(context, TestName, true);
			context.Serializer.SerializeKnownType<FormattedText>(context, DisplayName, true);
			context.Writer.Write(_testState);
		}

		public void Deserialize(DeserializationContext context)
		{
			_testName = context.Serializer.DeserializeKnownType<TestName>(context, true);
			_displayName = context.Serializer.DeserializeKnownType<FormattedText>(context, true);
			_testState = context.Reader.ReadInt32();
		}

		public TestName TestName
		{
			get { return _testName; }
		}

		public FormattedText DisplayName
		{
			get { return _displayName; }
		}

		public bool HasRun
		{
			get { return (_testState & 1) == 1; }
		}

		public bool IsFail
		{
			get { return (_testState & 2) == 2; }
		}

		public bool IsIgnored
		{
			get { return (_testState & 4) == 4; }
		}

		/// <summary>
		/// Simply the negation of the fail bit, so a test that has never run also reports true;
		/// Status checks HasRun before consulting this.
		/// </summary>
		public bool IsPass
		{
			get { return !IsFail; }
		}

		public bool IsOutOfDate
		{
			get { return (_testState & 8) == 8; }
		}

		public bool IsExecuting
		{
			get { return (_testState & 16) == 16; }
		}

		public bool IsPrioritised
		{
			get { return (_testState & 32) == 32; }
		}

		public bool IsPinned
		{
			get { return (_testState & 64) == 64; }
		}

		/// <summary>
		/// Precedence runs ignored, then executing, then has run (split by out-of-date and pass),
		/// and finally NotRun; an ignored test that is executing still reports Ignored.
		/// </summary>
		public ModelTestStatus Status
		{
			get
			{
				if (IsIgnored)
				{
					return ModelTestStatus.Ignored;
				}

				if (IsExecuting)
				{
					if (HasRun)
					{
						if (IsPass)
						{
							return ModelTestStatus.PassAndRunning;
						}

						return ModelTestStatus.FailAndRunning;
					}

					return ModelTestStatus.RunningForFirstTime;
				}

				if (HasRun)
				{
					if (IsOutOfDate)
					{
						if (IsPass)
						{
							return ModelTestStatus.PassAndOutOfDate;
						}

						return ModelTestStatus.FailAndOutOfDate;
					}

					if (IsPass)
					{
						return ModelTestStatus.Pass;
					}

					return ModelTestStatus.Fail;
				}

				return ModelTestStatus.NotRun;
			}
		}

		/// <summary>
		/// Compares the packed state and test name only; a different display name does not stop two
		/// snapshots from matching.
		/// </summary>
		public bool Matches(SimplifiedTest other)
		{
			return (_testState == other._testState && _testName == other._testName);
		}		
	}
}
