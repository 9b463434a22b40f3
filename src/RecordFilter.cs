/*
 * Builds a WPF filter bar whose period, date, kind and state controls are turned into a validated
 * RecordFilter and handed to an async callback. Picking a preset period fills both date pickers
 * and applies at once, while editing a date by hand switches the period to the custom entry at
 * index 5. A shared setting flag marks changes made by code so these handlers neither undo nor
 * re-trigger each other. Read parses and validates the controls, and Restore loads a saved filter
 * back without applying it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace StokDepo;

/// <summary>Kayıt listeleri için tarih, işlem türü ve durum filtresi.</summary>
public sealed record RecordFilter(DateTime? From = null, DateTime? To = null, string Kind = "", string State = "all")
{
    public void Validate()
    {
        // A null bound skips the year check because a null never matches the pattern, so
        // open-ended ranges pass.
        if (From?.Year is < 1900 or > 2100 || To?.Year is < 1900 or > 2100) { throw new InvalidOperationException("Tarih 1900–2100 arasında olmalı."); }
        // If either bound is null, the lifted comparison is false, so only two real dates are
        // compared, by day.
        if (From?.Date > To?.Date) { throw new InvalidOperationException("Başlangıç tarihi bitiş tarihinden sonra olamaz."); }
        if (!new[] { "all", "active", "canceled", "open", "closed", "overdue" }.Contains(State)) { throw new InvalidOperationException("Durum filtresi geçersiz."); }
    }
    /// <summary>
    /// With only To set, the label reads from the start up to To; with only From set, it runs from
    /// From onward.
    /// </summary>
    public string DateLabel => From is not null || To is not null
        ? (From is null ? "Başlangıçtan" : From.Value.ToString("dd.MM.yyyy")) + " – " + (To is null ? "bugüne ve sonrasına" : To.Value.ToString("dd.MM.yyyy"))
        : "Tüm tarihler";
    public string StateLabel => State switch { "active" => "Geçerli kayıtlar", "canceled" => "İptal edilenler", "open" => "Açık borçlar", "closed" => "Kapalı / peşin", "overdue" => "Vadesi geçenler", _ => "Tüm durumlar" };
}

/// <summary>Dönem ve ayrıntılı filtreler.</summary>
public sealed class RecordFilterBar : WrapPanel
{
    readonly Window owner;
    readonly Func<RecordFilter, Task> apply;
    /// <summary>
    /// True while code is changing controls, so the date and period handlers ignore those changes.
    /// </summary>
    bool setting;
    public DatePicker From { get; } = new() { Width = 145 };
    public DatePicker To { get; } = new() { Width = 145 };
    public ComboBox Period { get; } = new() { Width = 135, ItemsSource = new[] { "Tüm tarihler", "Bugün", "Bu hafta", "Bu ay", "Geçen ay", "Özel aralık" }, SelectedIndex = 0 };
    public ComboBox Kind { get; } = new() { Width = 165, DisplayMemberPath = "Value", SelectedValuePath = "Key" };
    public ComboBox State { get; } = new() { Width = 150, DisplayMemberPath = "Value", SelectedValuePath = "Key" };

    public RecordFilterBar(Window owner, Func<RecordFilter, Task> apply, IEnumerable<KeyValuePair<string, string>>? kinds = null, bool states = true)
    {
        this.owner = owner; this.apply = apply;
        Margin = new Thickness(0, 0, 0, 8);
        void Field(string label, FrameworkElement control)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 0, 10, 4) };
            stack.Children.Add(Ui.Text(label, 12));
            stack.Children.Add(control);
            Children.Add(stack);
        }
        Field("Dönem", Period);
        Field("Başlangıç", From);
        Field("Bitiş · dahil", To);
        if (kinds is not null)
        {
            Kind.ItemsSource = new[] { new KeyValuePair<string, string>("", "Tüm işlemler") }.Concat(kinds).ToArray();
            Kind.SelectedIndex = 0;
            Field("İşlem türü", Kind);
        }
        if (states)
        {
            State.ItemsSource = new[] { new KeyValuePair<string, string>("all", "Tüm durumlar"), new("active", "Geçerli kayıtlar"),
                new("canceled", "İptal edilenler"), new("open", "Açık borçlar"), new("closed", "Kapalı / peşin"), new("overdue", "Vadesi geçenler") };
            State.SelectedIndex = 0;
            Field("Durum", State);
        }
        // Placed after the fields so the buttons line up at the bottom of the wrapped row.
        var filterButton = Ui.Button("Filtrele", async (_, _) => await Apply(), true); filterButton.VerticalAlignment = VerticalAlignment.Bottom;
        Children.Add(filterButton);
        // Resets every control under the setting flag, so the period handler does not apply on its
        // own, then applies once at the end.
        var clearButton = Ui.Button("Sıfırla", async (_, _) => { setting = true; Period.SelectedIndex = 0; From.SelectedDate = null; From.Text = ""; To.SelectedDate = null; To.Text = ""; Kind.SelectedIndex = 0; State.SelectedIndex = 0; setting = false; await Apply(); }, false); clearButton.VerticalAlignment = VerticalAlignment.Bottom;
        Children.Add(clearButton);
        // A hand-picked date turns the period into the custom range at index 5; date changes made
        // by code are skipped.
        From.SelectedDateChanged += (_, _) => { if (!setting) { Period.SelectedIndex = 5; } };
        To.SelectedDateChanged += (_, _) => { if (!setting) { Period.SelectedIndex = 5; } };
        Period.SelectionChanged += async (_, _) =>
        {
            // The custom entry keeps whatever dates are in the pickers.
            if (setting || Period.SelectedIndex == 5) { return; }
            setting = true;
            var today = DateTime.Today; var month = new DateTime(today.Year, today.Month, 1);
            (DateTime?, DateTime?) range = Period.SelectedIndex switch { 1 => (today, today), 2 => (today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), today), 3 => (month, month.AddMonths(1).AddDays(-1)), 4 => (month.AddMonths(-1), month.AddDays(-1)), _ => (null, null) };
            From.SelectedDate = range.Item1; To.SelectedDate = range.Item2; setting = false; await Apply();
        };
    }

    public RecordFilter Read()
    {
        static DateTime? Parse(DatePicker picker)
        {
            // Uses the typed text rather than SelectedDate, so an empty box means no bound and
            // text that cannot be parsed is rejected.
            if (string.IsNullOrWhiteSpace(picker.Text)) { return null; }
            if (!DateTime.TryParse(picker.Text, N.Tr, DateTimeStyles.None, out var value)) { throw new InvalidOperationException("Tarihi gün.ay.yıl olarak girin."); }
            return value.Date;
        }
        // If the kind or state combo has no items, its SelectedValue is null, so the filter falls
        // back to "" or "all".
        var value = new RecordFilter(Parse(From), Parse(To), Kind.SelectedValue as string ?? "", State.SelectedValue as string ?? "all");
        value.Validate(); return value;
    }

    public void Restore(RecordFilter value)
    {
        // Runs first, so an invalid filter throws before any control is changed.
        value.Validate();
        setting = true;
        try
        {
            From.SelectedDate = value.From; To.SelectedDate = value.To;
            // The period becomes "all dates" only when both bounds are empty; any saved bound
            // shows as the custom range.
            Period.SelectedIndex = value.From is null && value.To is null ? 0 : 5;
            Kind.SelectedValue = value.Kind; State.SelectedValue = value.State;
        }
        finally { setting = false; }
    }

    public async Task Apply()
    {
        // Errors from parsing, validation or the callback go to Ui.Error with the owner window
        // instead of reaching the caller.
        try { await apply(Read()); return; } catch (Exception ex) { Ui.Error(owner, ex); }
    }
}
