/*
 * Three states, numbered 0 to 2 by declaration order, so inserting one shifts later values.
 */
namespace nCrunch.Client.Reports.HtmlReport.DataCollector.Model
{
	public enum AggregateTaskState
	{ 
		Aborted,
		Done,
		Failed,
	}
}
