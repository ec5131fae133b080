namespace nCrunch.Common
{
    /// <summary>
    /// Looks a service up in the ServiceLocator on first use and keeps it. While no service is
    /// registered the reference is null and the lookup is tried again on the next use; Reset drops
    /// the kept service so a replacement is picked up.
    /// </summary>
    public class LazyLoadThreadSafeProperty<T> where T : class
    {
        private readonly object _lock = new object();
        private volatile T _reference;

        public T Reference
        {
            get
            {
                var reference = _reference;
                if (reference != null)
                    return reference;

                lock (_lock)
                {
                    if (_reference == null)
                        _reference = ServiceLocator.TryGet<T>();

                    return _reference;
                }
            }
        }

        public void Reset()
        {
            lock (_lock)
                _reference = null;
        }
    }
}
