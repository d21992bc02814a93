/*
 * Lists the lifecycle states a work order can hold, including import review.
 */
namespace VelleTix.Core;

public enum WorkOrderStatus { Estimate, InProgress, Completed, Settled, Void, ImportReview, Accepted, AwaitingCheckout, Cancelled }
