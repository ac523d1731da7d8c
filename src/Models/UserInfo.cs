/*
 * Record of a user with billing and shipping addresses; the trailing flags default to false or
 * zero.
 */
namespace Dalmenix.Shop.Models;

public sealed record UserInfo(
    int    id,
    string name,
    string email,
    Address billing,
    Address shipping,
    bool   address_locked,
    bool   can_manage_employees = false,
    bool   is_employee = false,
    int    parent_user_id = 0);
