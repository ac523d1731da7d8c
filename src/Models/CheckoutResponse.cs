/*
 * Immutable records for checkout results and order summaries; totals and dates stay strings, and
 * ordered-by fields have defaults.
 */
namespace Dalmenix.Shop.Models;

public sealed record CheckoutResponse(
    bool success,
    int order_id,
    string order_number,
    string total);

public sealed record OrderSummary(
    int id,
    string number,
    string date,
    string status,
    string total,
    string requisition,
    string ordered_by_name = "",
    string ordered_by_email = "",
    bool ordered_by_employee = false);
