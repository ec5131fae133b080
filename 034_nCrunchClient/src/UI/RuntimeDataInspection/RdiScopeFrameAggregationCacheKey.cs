/*
 * Gives value equality over a selected line, an array of tests and an array of data point filters,
 * so the combination can serve as a hash key. The constructor keeps the arrays and precomputes the
 * tests' full names. GetHashCode and Equals then both work over all four fields.
 */
using System;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection;

public class RdiScopeFrameAggregationCacheKey
{
    private readonly ModelTest[] tests;
    private readonly RdiDataPointFilter[] filters;
    private readonly SelectedDocumentLine selectedLine;
    private readonly string[] testNames;

    public RdiScopeFrameAggregationCacheKey(ModelTest[] tests, RdiDataPointFilter[] filters, SelectedDocumentLine selectedLine)
    {
        this.tests = tests;
        this.filters = filters;
        this.selectedLine = selectedLine;
            
        // Tests without a TestName are left out, so testNames can be shorter than tests.
        testNames = tests.Where(_ => _.TestName != null).Select(_ => _.TestName.FullName).ToArray();
    }

    /// <summary>
    /// XOR combining ignores order, while Equals compares position by position. Keys that are equal
    /// still hash the same.
    /// </summary>
    public override int GetHashCode()
    {
        var hashCode = selectedLine.GetHashCode();

        for (var i = 0; i < tests.Length; i++)
        {
            hashCode ^= tests[i].TestName?.GetHashCode() ?? 0;
        }
            
        for (var i = 0; i < filters.Length; i++)
        {
            hashCode ^= filters[i].GetHashCode();
        }
            
        for (var i = 0; i < testNames.Length; i++)
        {
            hashCode ^= testNames[i].GetHashCode();
        }

        return hashCode;
    }

    public override bool Equals(object obj)
    {
        var other = (RdiScopeFrameAggregationCacheKey)obj;
        if (other == null)
            return false;

        if (!selectedLine.Equals(other.selectedLine))
            return false;
            
        if (tests.Length != other.tests.Length || filters.Length != other.filters.Length || testNames.Length != other.testNames.Length)
            return false;
            
        for (var i = 0; i < tests.Length; i++)
        {
            // Tests match by reference only, so an equal but distinct ModelTest instance makes the
            // keys unequal.
            if (!ReferenceEquals(tests[i], other.tests[i]))
                return false;
        }
            
        for (var i = 0; i < filters.Length; i++)
        {
            if (!filters[i].Equals(other.filters[i]))
                return false;
        }
            
        for (var i = 0; i < testNames.Length; i++)
        {
            if (testNames[i] != other.testNames[i])
                return false;
        }

        return true;
    }
}
