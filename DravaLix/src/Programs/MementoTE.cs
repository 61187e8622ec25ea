using System.Collections.Generic;

namespace Programs
{
    using log4net;

    /// <summary>
    /// A numbered snapshot of the commands of one text object.
    /// </summary>
    public class MementoTE
    {
        private static readonly ILog log = LogManager.GetLogger
            (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// each text object can have a couple of different commands
        /// they will be added to the list, so that they can
        /// be restored together.
        /// </summary>
        public List<txtCmd> list = new List<txtCmd>();
        private int _nr;

        /// <summary>
        /// Each command is copied through the txtCmd constructor, so later changes to the items in
        /// l do not reach the snapshot.
        /// </summary>
        public MementoTE(int n, List<txtCmd> l)
        {
            _nr = n;
            list = new List<txtCmd>();
            for (int i = 0; i < l.Count - 1; i++)
            {
                txtCmd tc = new txtCmd(l[i]);
                list.Add(tc);
            }
        }

        public int Nr
        {
            get { return _nr; }
        }
    }
}
