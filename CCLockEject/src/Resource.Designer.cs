namespace CCLockEject
{
    /// <summary>
    /// A strongly-typed resource class for looking up the tray's icons.
    /// </summary>
    internal class Resource
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("CCLockEject.Resource", typeof(Resource).Assembly);
                }
                return resourceMan;
            }
        }

        internal static System.Drawing.Icon solid_lock_black
        {
            get { return ((System.Drawing.Icon)(ResourceManager.GetObject("solid_lock_black"))); }
        }

        internal static System.Drawing.Icon solid_unlock_black
        {
            get { return ((System.Drawing.Icon)(ResourceManager.GetObject("solid_unlock_black"))); }
        }

        internal static System.Drawing.Icon solid_lock_blue
        {
            get { return ((System.Drawing.Icon)(ResourceManager.GetObject("solid_lock_blue"))); }
        }

        internal static System.Drawing.Icon solid_unlock_blue
        {
            get { return ((System.Drawing.Icon)(ResourceManager.GetObject("solid_unlock_blue"))); }
        }
    }
}
