/*
 * Option values taken as parameters by the DQuery constructor.
 */
namespace DLib.v2.Filter
{
    public enum EvaluationPolicy { hideUnknownResultsEvaluationPolicy, AndSorterOnly, IgnoreErrors }

    public enum QueryCompileMode { textual, NonSargable, CompileAsServer }
}
