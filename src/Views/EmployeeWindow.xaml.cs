/*
 * Manages employee accounts through Session.Api: it lists them with totals, creates new ones and
 * toggles one at a time. Each successful create or toggle is followed by LoadAsync, so the list
 * and counters are read back from the API instead of being patched locally.
 */
using System.Windows;
using System.Windows.Controls;
using Dalmenix.Shop.Models;
using Dalmenix.Shop.Services;

namespace Dalmenix.Shop.Views;

public partial class EmployeeWindow : Window
{
    public EmployeeWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Fills the list and three counters: total employees, how many are active, and the sum of
    /// their order counts. On failure, the previous values stay and an error is shown.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var employees = await Session.Api.EmployeesAsync();
            EmployeeList.ItemsSource = employees;
            EmployeeCountText.Text = employees.Count.ToString();
            ActiveEmployeeCountText.Text = employees.Count(x => x.active).ToString();
            EmployeeOrdersText.Text = employees.Sum(x => x.order_count).ToString();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Medarbejdere", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;

        if (name.Length == 0 || email.Length == 0)
        {
            MessageBox.Show("Udfyld medarbejdernavn og e-mail.", "Opret Medarbejder");
            return;
        }

        // Passwords shorter than six characters are rejected before any call. Name and e-mail are
        // trimmed, but the password is passed exactly as typed.
        if (password.Length < 6)
        {
            MessageBox.Show("Adgangskoden skal være mindst 6 tegn.", "Opret Medarbejder");
            return;
        }

        try
        {
            await Session.Api.CreateEmployeeAsync(name, email, password);
            // The fields are cleared only after the API accepts the employee, so a failed attempt
            // keeps the input for another try.
            NameBox.Clear();
            EmailBox.Clear();
            PasswordBox.Clear();
            await LoadAsync();
            MessageBox.Show("Medarbejderen er oprettet.", "Opret Medarbejder", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Opret Medarbejder", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not EmployeeInfo employee) return;

        try
        {
            // The button's tag carries the employee record, but only its id is sent; the reloaded
            // list then shows the new state.
            await Session.Api.ToggleEmployeeAsync(employee.id);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Medarbejdere", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
