/*
 * Exercises employee management through ApiClient against the stub site. One test walks a fresh
 * employee through creation, listing, deactivation and a password change, where each step relies
 * on the state the step before it left behind. The other places an order as a seeded employee and
 * then reads that order back from the managing account's order list.
 */
namespace Dalmenix.Shop.Tests;

/// <summary>
/// The employees of an account that manages them: create, count, toggle, password, their orders.
/// </summary>
public class EmployeeTests
{
    [Fact]
    public async Task Employees_Create_Count_Toggle_AndChangePassword()
    {
        var api = await StubSite.SignInAsync();
        // A GUID in the address makes each run's employee new, so the first create succeeds and
        // only the repeated create below hits the duplicate check.
        var email = $"ny-{Guid.NewGuid():N}@hansens-maskiner.dk";
        var created = await api.CreateEmployeeAsync("Ny Medarbejder", email, "hemmelig1");
        Assert.True(created.active);
        // Five characters is below the minimum length that the message names, so creation is
        // refused with InvalidOperationException.
        var shortPassword = await Assert.ThrowsAsync<InvalidOperationException>(() => api.CreateEmployeeAsync("Kort", "kort@hansens-maskiner.dk", "12345"));
        Assert.Contains("mindst 6 tegn", shortPassword.Message);
        // This reuses the email of the employee just created, so a second create with it is
        // rejected.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.CreateEmployeeAsync("Igen", email, "hemmelig1"));

        var list = await api.EmployeesAsync();
        // The new employee has placed no orders yet, while the seeded employee is expected to
        // already have at least one order in the stub data.
        Assert.Equal(0, list.Single(x => x.id == created.id).order_count);
        Assert.True(list.Single(x => x.name == "Mads Madsen").order_count >= 1);

        // ToggleEmployeeAsync flips active and returns the new state. While the employee is
        // inactive, signing in fails with a message about deactivation, and a second toggle
        // restores the account.
        Assert.False((await api.ToggleEmployeeAsync(created.id)).active);
        var inactive = await Assert.ThrowsAsync<InvalidOperationException>(() => StubSite.SignInAsync(email, "hemmelig1"));
        Assert.Contains("deaktiveret", inactive.Message);
        Assert.True((await api.ToggleEmployeeAsync(created.id)).active);

        await api.ChangeEmployeePasswordAsync(created.id, "nyt-kodeord");
        // After the change the old password is refused, and only the new one signs in.
        await Assert.ThrowsAsync<InvalidOperationException>(() => StubSite.SignInAsync(email, "hemmelig1"));
        var employee = await StubSite.SignInAsync(email, "nyt-kodeord");
        var me = await employee.MeAsync();
        Assert.True(me.is_employee);
        // An employee account is flagged as an employee but cannot manage employees, so listing
        // them is refused.
        Assert.False(me.can_manage_employees);
        await Assert.ThrowsAsync<InvalidOperationException>(employee.EmployeesAsync);
    }

    [Fact]
    public async Task EmployeeOrder_ShowsInTheMainAccountsList_WithItsName()
    {
        var employee = await StubSite.SignInAsync("mads@hansens-maskiner.dk", "mads123");
        var lamp = (await employee.ProductsAsync("LED-60")).items.Single();
        var received = await employee.CheckoutAsync([new Models.CartLine(lamp, 1)], "MADS-2");

        // The managing account's order list includes the employee's order, which is marked as
        // employee-placed and carries the employee's name.
        var order = (await (await StubSite.SignInAsync()).OrdersAsync()).Single(o => o.id == received.order_id);
        Assert.True(order.ordered_by_employee);
        Assert.Equal("Mads Madsen", order.ordered_by_name);
    }
}
