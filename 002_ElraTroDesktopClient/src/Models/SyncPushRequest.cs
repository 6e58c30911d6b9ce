/*
 * Groups a device's change items for one company into one push request.
 */
using System;
using System.Collections.Generic;

namespace ElraTro.Desktop.Client.Models;

public record SyncPushRequest(
    Guid DeviceId,
    Guid CompanyId,
    IReadOnlyList<SyncPushChangeItem> Changes);
