/*
 * Adds an optional client sync date to the archive date.
 */
using System;

namespace VELVARIA.Core.Models
{
    public interface ISyncTwoWayModel: ISyncModel
    {
        DateTime ? ClientSyncDate { get; }
    }
}
