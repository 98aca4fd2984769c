// Stand-in for the IDEA test framework's cancellable test-run event.
using System.ComponentModel;

namespace IDEA.CommonModels.Models
{
    public class TestCancelEventArgs : CancelEventArgs
    {
        public string CancelReason { get; private set; }

        public void SetCancel(string reason)
        {
            Cancel = true;
            CancelReason = reason;
        }
    }
}
