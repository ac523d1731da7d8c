/*
 * Immutable record holding a person's name, company, postal address, email and phone.
 */
namespace Dalmenix.Shop.Models;

public sealed record Address(
    string first_name,
    string last_name,
    string company,
    string address_1,
    string address_2,
    string postcode,
    string city,
    string country,
    string email,
    string phone);
