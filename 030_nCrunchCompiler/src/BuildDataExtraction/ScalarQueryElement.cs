using System;

namespace nCrunch.Compiler.BuildDataExtraction
{
    /// <summary>
    /// Asks for the value of one MSBuild property, such as "TargetFramework".
    /// </summary>
    public class ScalarQueryElement : ExpressionQueryElement
    {
        public ScalarQueryElement(Action<string> resultHandler, string propertyName) : base(resultHandler, "$(" + propertyName + ")")
        {
        }
    }
}
