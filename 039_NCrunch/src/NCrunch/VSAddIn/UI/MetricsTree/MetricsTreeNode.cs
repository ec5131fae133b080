/*
 * Builds a tree of code-coverage metric nodes whose line counts are summed lazily from their
 * descendants. Reading any count property triggers a one-time calculation. It flattens the
 * descendants with AddToList and totals the lines of each MetricsCodeMemberNode among them,
 * skipping every subtree whose root the snapshot config excludes. A second, unfiltered pass then
 * derives the excluded and uncovered counts from those totals.
 */
namespace nCrunch.VSAddIn.UI.MetricsTree
{
	using nCrunch.Common;
	using nCrunch.Core.Configuration;
	using System;
	using System.Collections.Generic;

	public class MetricsTreeNode : ITreeNode
	{
		/// <summary>
		/// Set once the counts are computed; from then on every count property returns cached
		/// values, so later changes to ChildNodes are not reflected.
		/// </summary>
		private bool _initialised;
		private bool? _isExcludedFromAggregation;
		private int _codeLines, _compiledLines, _coveredLines, _excludedLines, _uncoveredLines;
		private decimal? _codeCoveragePercentage;
		protected ISnapshotConfig _snapshotConfig;
		private int _imageIndex;
		private MetricsTreeNode _parent;
		private string _name;
		private IList<MetricsTreeNode> _childNodes;

		public MetricsTreeNode(ISnapshotConfig snapshotConfig)
		{
			_snapshotConfig = snapshotConfig;
			ChildNodes = new List<MetricsTreeNode>();
		}
		public virtual void DoubleClick()
		{
		}

		#region ITreeNode

		public int ImageIndex
		{
			get { return _imageIndex; }
			protected set { _imageIndex = value; }
		}

		public virtual string Id { get { return null; } }

		public bool AutoExpand { get { return false; } }

		public bool IsExcludedFromAggregation
		{
			get
			{
				if (!_isExcludedFromAggregation.HasValue)
					_isExcludedFromAggregation = _snapshotConfig.HasMetricExclusion(Id);
				return _isExcludedFromAggregation.Value;
			}
		}

		public virtual object GetContextualObject()
		{
			return null;
		}
		#endregion

		public MetricsTreeNode Parent
		{
			get { return _parent; }
			set { _parent = value; }
		}

		public string ParentId
		{
			get { return Parent == null ? null : Parent.Id; }
		}

		public string Name
		{
			get { return _name; }
			protected set { _name = value; }
		}

		public virtual int ExcludedLines
		{
			get
			{
				CalculateMetrics();
				return _excludedLines;
			}
		}

		public virtual int CodeLines
		{
			get
			{
				CalculateMetrics();
				return _codeLines;
			}
		}

		public virtual int CompiledLines
		{
			get
			{
				CalculateMetrics();
				return _compiledLines;
			}
		}

		public virtual int CoveredLines
		{
			get
			{
				CalculateMetrics();
				return _coveredLines;
			}
		}

		public virtual int UncoveredLines
		{
			get
			{
				CalculateMetrics();
				return _uncoveredLines;
			}
		}

		public virtual decimal? CodeCoveragePercentage
		{
			get
			{
				CalculateMetrics();
				return _codeCoveragePercentage;
			}
		}

		private void CalculateMetrics()
		{
			if (_initialised)
				return;

			// Must run first: the summary step subtracts from the compiled and covered totals that
			// this step sums.
			CalculateChildMemberMetrics();

			CalculateSummaryMetrics();

			_initialised = true;
		}

		private void CalculateSummaryMetrics()
		{
			List<MetricsTreeNode> flattenedNodeList = new List<MetricsTreeNode>();
			ChildNodes.Do(c => c.AddToList(flattenedNodeList));

			int excludedLines = 0;
			foreach (MetricsTreeNode node in flattenedNodeList)
			{
				if (node is MetricsCodeMemberNode)
					excludedLines += node.CompiledLines;
			}
			// Example: 10 aggregated member lines plus 6 in an excluded subtree give 16 - 10 = 6
			// excluded lines.
			_excludedLines = (excludedLines - _compiledLines);
			_uncoveredLines = _compiledLines - _coveredLines;
		}

		private void CalculateChildMemberMetrics()
		{
			List<MetricsTreeNode> flattenedNodeList = new List<MetricsTreeNode>();
			// Every node the condition rejects is dropped together with its whole subtree, so
			// nothing under an excluded node is counted.
			ChildNodes.Do(c => c.AddToList(flattenedNodeList, n => !n.IsExcludedFromAggregation));

			foreach (MetricsTreeNode node in flattenedNodeList)
			{
				if (node is MetricsCodeMemberNode)
				{
					_compiledLines += node.CompiledLines;
					_coveredLines += node.CoveredLines;
					_codeLines += node.CodeLines;
				}
			}
			// With nothing compiled the coverage stays null rather than dividing by zero.
			if (_compiledLines <= 0)
				return;

			// A fraction rounded to four places, not scaled by 100: 3 covered of 8 compiled gives
			// 0.375.
			decimal codeCoverage = Math.Round(Decimal.Divide(_coveredLines, _compiledLines), 4);

			if (!_codeCoveragePercentage.HasValue)
				_codeCoveragePercentage = codeCoverage;
			else
				_codeCoveragePercentage += codeCoverage;
		}

		/// <summary>
		/// Adds nodes in pre-order; with a condition, a node that fails it is skipped along with
		/// its whole subtree.
		/// </summary>
		public void AddToList(IList<MetricsTreeNode> treeNodes, Func<MetricsTreeNode, bool> traversalCondition = null)
		{
			if (traversalCondition == null)
			{
				treeNodes.Add(this);
				ChildNodes.Do(c => c.AddToList(treeNodes));
				return;
			}
			if (!traversalCondition(this))
				return;
			treeNodes.Add(this);
			foreach (MetricsTreeNode childNode in ChildNodes)
			{
				if (traversalCondition(childNode))
					childNode.AddToList(treeNodes, traversalCondition);
			}
		}

		public IList<MetricsTreeNode> ChildNodes
		{
			get { return _childNodes; }
			protected set { _childNodes = value; }
		}
	}
}
