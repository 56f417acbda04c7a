/*
 * Builds a WinUI panel of check boxes, sliders and two buttons that edits an immutable Enhancement
 * value and passes every user edit to the owner's callback. Each control is stored with a getter,
 * so Set can push a whole value back into every control. The _updating flag silences the events
 * raised by those writes. Clicks and drags go through Change, which replaces Value and reports it.
 * The Auto and reset buttons go through SetAndReport, which refreshes quietly and then reports
 * once.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PhotoDesk.Core.Editing;

namespace PhotoDesk.Controls;

/// <summary>Панель улучшения фотографии: три автоматические правки и восемь бегунков.</summary>
public sealed class EnhanceControls
{
    private readonly Action<Enhancement> _changed;
    /// <summary>
    /// True only while Set writes to controls. Assigning Slider.Value raises ValueChanged, so
    /// without this guard Set would send one callback per slider.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Pairs each control with the getter that Set uses to read its field from a new value.
    /// </summary>
    private readonly List<(CheckBox Box, Func<Enhancement, bool> Get)> _checks = [];
    private readonly List<(Slider Bar, Func<Enhancement, double> Get)> _sliders = [];

    public Enhancement Value { get; private set; }

    public UIElement View { get; }

    public EnhanceControls(Enhancement initial, Action<Enhancement> changed)
    {
        Value = initial;
        _changed = changed;

        StackPanel panel = new() { Spacing = 6 };

        panel.Children.Add(Heading("Автоматически"));
        Check(panel, "Цвет (убрать выцветание и налёт)", e => e.AutoColor,
              (e, v) => e with { AutoColor = v });
        Check(panel, "Контраст", e => e.AutoContrast, (e, v) => e with { AutoContrast = v });
        Check(panel, "Убрать пыль и точки", e => e.RemoveDust, (e, v) => e with { RemoveDust = v });
        TextBlock manualHeading = Heading("Вручную");
        manualHeading.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(manualHeading);
        Slide(panel, "Яркость", e => e.Exposure, (e, v) => e with { Exposure = v });
        Slide(panel, "Контраст", e => e.Contrast, (e, v) => e with { Contrast = v });
        Slide(panel, "Света", e => e.Highlights, (e, v) => e with { Highlights = v });
        Slide(panel, "Тени", e => e.Shadows, (e, v) => e with { Shadows = v });
        Slide(panel, "Насыщенность", e => e.Saturation, (e, v) => e with { Saturation = v });
        Slide(panel, "Теплота", e => e.Temperature, (e, v) => e with { Temperature = v });
        Slide(panel, "Оттенок (зелёный ↔ пурпурный)", e => e.Tint, (e, v) => e with { Tint = v });
        Slide(panel, "Резкость", e => e.Sharpness, (e, v) => e with { Sharpness = v }, min: 0);

        Grid buttons = new() { ColumnSpacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        buttons.ColumnDefinitions.Add(new ColumnDefinition());
        buttons.ColumnDefinitions.Add(new ColumnDefinition());
        Button auto = new() { Content = "✨ Авто", HorizontalAlignment = HorizontalAlignment.Stretch };
        ToolTipService.SetToolTip(auto, "Автоматические настройки для старого отпечатка");
        auto.Click += (_, _) => SetAndReport(Enhancement.Auto);
        Button reset = new() { Content = "Сбросить всё", HorizontalAlignment = HorizontalAlignment.Stretch };
        reset.Click += (_, _) => SetAndReport(new Enhancement());
        Grid.SetColumn(reset, 1);
        buttons.Children.Add(auto);
        buttons.Children.Add(reset);
        panel.Children.Add(buttons);

        View = panel;
    }

    /// <summary>Установить значения, не вызывая обратный вызов.</summary>
    public void Set(Enhancement value)
    {
        // Raised before the loops, so events from the writes below return early in Change.
        _updating = true;
        Value = value;
        foreach ((CheckBox box, Func<Enhancement, bool> get) in _checks)
            box.IsChecked = get(value);
        // For example, a Contrast of 0.25 puts the bar at 25.
        foreach ((Slider bar, Func<Enhancement, double> get) in _sliders)
            bar.Value = get(value) * 100;   // положение бегунка — в процентах, значение — доля
        _updating = false;
    }

    private void SetAndReport(Enhancement value)
    {
        Set(value);
        // The callback runs after Set, so Value and the controls already agree when the owner
        // reacts.
        _changed(value);
    }

    /// <summary>Правка пользователя: обновить состояние и сообщить владельцу (<see cref="Set"/> тихий).</summary>
    private void Change(Func<Enhancement, Enhancement> change)
    {
        if (_updating)
            return;
        // Each edit builds a new value with a with-expression from the current one, so the other
        // fields keep their settings.
        Value = change(Value);
        _changed(Value);
    }

    private static TextBlock Heading(string text)
        => new() { Text = text, FontWeight = FontWeights.SemiBold };

    private void Check(StackPanel panel, string text, Func<Enhancement, bool> get,
                       Func<Enhancement, bool, Enhancement> set)
    {
        CheckBox box = new() { Content = text, IsChecked = get(Value) };
        // IsChecked is a nullable bool; comparing with true turns null into false.
        box.Click += (_, _) => Change(e => set(e, box.IsChecked == true));
        _checks.Add((box, get));
        panel.Children.Add(box);
    }

    private void Slide(StackPanel panel, string text, Func<Enhancement, double> get,
                       Func<Enhancement, double, Enhancement> set, double min = -100)
    {
        // Value is given before the handler is attached, so building the panel raises no callback.
        // With a step of 1, each notch is 0.01 of the value. The range is -1 to 1 by default, and
        // 0 to 1 when min is 0, as for Sharpness.
        Slider slider = new() { Header = text, Minimum = min, Maximum = 100,
                                StepFrequency = 1, Value = get(Value) * 100 };
        // The bar position becomes a fraction, for example 40 becomes 0.4.
        slider.ValueChanged += (_, args) => Change(e => set(e, args.NewValue / 100));
        _sliders.Add((slider, get));
        panel.Children.Add(slider);
    }
}
