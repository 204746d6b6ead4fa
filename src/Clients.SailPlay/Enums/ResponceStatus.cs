/*
 * Whether SailPlayClient.Calc got an answer whose status field read ok.
 */
namespace Clients.SailPlay.Enums
{
    public enum ResponceStatus
    {
        Success,
        Error
    }
}
