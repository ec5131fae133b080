namespace nCrunch.Common.EventPiping
{
    public abstract partial class RoutedEvent
    {
        [System.NonSerialized]
        private bool isLowPriority;

        /// <summary>
        /// A low-priority event waits behind other work queued on the core thread. The flag is not
        /// carried across processes.
        /// </summary>
        public bool IsLowPriority
        {
            get { return isLowPriority; }
            set { isLowPriority = value; }
        }

        /// <summary>
        /// Express events travel on their own lane of the event pipe, so they are not held up
        /// behind the ordinary traffic.
        /// </summary>
        public virtual bool IsExpressEvent
        {
            get { return false; }
        }
    }
}
