/*
 * Pairs an integer id with a fax job that starts unset and a delete-when-done flag that starts
 * false.
 */
using EtherFax.Common;

namespace MimeTra
{
    public class FaxJobInfo
    {
        public EtherFax.Common.FaxJob Job { get; set; }
        public int Id { get; set; }
        public bool DeleteWhenDone { get; set; }

        public FaxJobInfo(int id)
        {
            Job = null;
            Id = id;
            DeleteWhenDone = false;
        }
    }
}
