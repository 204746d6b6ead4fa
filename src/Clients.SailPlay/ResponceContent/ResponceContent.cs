/*
 * Results of SailPlayClient's calls: CalcData holds the status and, when the status is ok, the
 * cart; UserData holds the guest's points.
 */
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;

namespace Clients.SailPlay.ResponceContent
{
    public sealed class CalcData
    {
        public ResponceStatus Status { get; set; }
        public Cart Cart { get; set; }
    }

    public sealed class UserData
    {
        public Points Points { get; set; }
    }
}
