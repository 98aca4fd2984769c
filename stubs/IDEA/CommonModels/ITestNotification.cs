// Stand-in for the IDEA test framework's test-run events.
using IDEA.CommonModels.Models;

namespace IDEA.CommonModels.Interfaces.Tests
{
    public interface ITestNotification
    {
        Task OnAllNestsFinished(bool globalResult);

        Task OnAllNestsStarting(TestCancelEventArgs cancelEvent);

        Task OnNestFinished(int nest, bool result);

        Task OnNestStarting(int nest, TestCancelEventArgs cancelEvent);
    }
}
