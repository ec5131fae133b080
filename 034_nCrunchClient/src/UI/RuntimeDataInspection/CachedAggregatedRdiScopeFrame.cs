#if NCRUNCH1491_OR_GREATER
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Client.Model;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class CachedAggregatedRdiScopeFrame
    {
        private readonly ResolvedScopeFrame frame;
        private readonly ModelTest test;

        public CachedAggregatedRdiScopeFrame(ResolvedScopeFrame frame, ModelTest test)
        {
            this.frame = frame;
            this.test = test;
        }

        public ResolvedScopeFrame Frame => frame;

        public ModelTest Test => test;
    }
}
#endif
