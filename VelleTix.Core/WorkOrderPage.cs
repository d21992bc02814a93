/*
 * Holds one page of work order list rows, plus the overall count and page settings.
 */
using System.Collections.Generic;

namespace VelleTix.Core;

public sealed record WorkOrderPage(
    IReadOnlyList<WorkOrderListRow> Items,
    int TotalCount,
    int Page,
    int PageSize);
