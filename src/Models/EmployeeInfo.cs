/*
 * Records for an employee entry and for a login result that pairs a token with a user.
 */
namespace Dalmenix.Shop.Models;

public sealed record EmployeeInfo(
    int    id,
    string name,
    string email,
    bool   active,
    string created_at,
    int    order_count = 0);

public sealed record LoginResponse(string token, UserInfo user);
