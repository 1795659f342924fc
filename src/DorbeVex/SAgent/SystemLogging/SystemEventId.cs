/*
 * Event ids one to six for start, cancel, failures, success and no internet.
 */
namespace DorbeVex.SAgent.SystemLogging
{
    public enum SystemEventId
    {
        StartId = 1,
        CancelId = 2,
        FailId = 3,
        CompletedWithErrorsId = 4,
        SuccessId = 5,
        NoInternetId = 6
    }
}
