/*
 * Links coverage points for one test into a doubly linked chain through their Next and Previous
 * links, starting at FirstPoint.
 */
namespace nCrunch.Client.Model.CodeCoverage.Indexes
{
	public class TestCoveragePointList : CoveragePointList
	{
		public void Insert(CoveragePoint pointToInsert, CoveragePoint insertAfter)
		{
			// A null insertAfter puts the point at the head, and the old head now points back to
			// it.
			if (insertAfter == null)
			{
				if (FirstPoint != null)
				{
					FirstPoint.PreviousPointForSameTest = pointToInsert;
				}
				pointToInsert.NextPointForSameTest = FirstPoint;
				FirstPoint = pointToInsert;
				return;
			}

			// Splices the point between insertAfter and its old successor, fixing all four links.
			pointToInsert.NextPointForSameTest = insertAfter.NextPointForSameTest;
			if (insertAfter.NextPointForSameTest != null)
			{
				insertAfter.NextPointForSameTest.PreviousPointForSameTest = pointToInsert;
			}

			pointToInsert.PreviousPointForSameTest = insertAfter;
			insertAfter.NextPointForSameTest = pointToInsert;
		}
	}
}
