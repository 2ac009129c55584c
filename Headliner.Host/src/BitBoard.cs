using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Headliner.Host;

/// <summary>
/// A pad of 15 bit buttons in three sets (45 slots in all), with a Use and a Configure mode.
/// In Use mode a button plays its bit; in Configure mode it opens the set-up for its slot.
/// </summary>
public sealed class BitBoard
{
    private const int PerSet = 15;
    private readonly Button[] _pads = new Button[PerSet];
    private readonly Button[] _sets;
    private readonly Button _use, _cfg;
    private readonly TextBlock _hint;
    private readonly List<BitSlot> _slots;
    private readonly Func<int> _getSet;
    private readonly Action<int> _setSet;
    private readonly Action _save;
    private readonly Func<BitSlot, BitSlot?> _configure;
    private readonly Action<int, BitSlot> _activate;
    private bool _cfgMode;

    /// <summary>The slot (set × 15 + button) now playing or showing; -1 for none.</summary>
    public int ActiveKey { get; set; } = -1;

    public BitBoard(UniformGrid grid, Button[] setButtons, Button use, Button cfg, TextBlock hint,
        List<BitSlot> slots, Func<int> getSet, Action<int> setSet, Action save,
        Func<BitSlot, BitSlot?> configure, Action<int, BitSlot> activate)
    {
        _sets = setButtons; _use = use; _cfg = cfg; _hint = hint; _slots = slots;
        _getSet = getSet; _setSet = setSet; _save = save; _configure = configure; _activate = activate;
        while (_slots.Count < PerSet * 3) _slots.Add(new BitSlot());
        grid.Children.Clear();
        for (int i = 0; i < PerSet; i++)
        {
            int n = i;
            var b = new Button { Margin = new Thickness(2), Content = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center } };
            b.Click += (_, _) => Pad(n);
            _pads[i] = b;
            grid.Children.Add(b);
        }
        for (int i = 0; i < _sets.Length; i++)
        {
            int n = i;
            _sets[i].Click += (_, _) => { _setSet(n); try { _save(); } catch { } Refresh(); };
        }
        _use.Click += (_, _) => { _cfgMode = false; Refresh(); };
        _cfg.Click += (_, _) => { _cfgMode = true; Refresh(); };
        Refresh();
    }

    /// <summary>A stored set number out of range shows the first set.</summary>
    private int Set => _getSet() is int s && s >= 0 && s < _sets.Length ? s : 0;

    private void Pad(int n)
    {
        int key = Set * PerSet + n;
        var slot = _slots[key];
        if (_cfgMode)
        {
            // A cancelled set-up leaves the slot as it was.
            if (_configure(slot) is not { } r) return;
            _slots[key] = r;
            try { _save(); } catch { }
            Refresh();
            return;
        }
        if (string.IsNullOrEmpty(slot.Path))
        {
            _hint.Text = "That button is empty. Click Configure, then the button, to choose what it plays.";
            return;
        }
        _activate(key, slot);
    }

    /// <summary>Show the current set's labels, the active button, set and mode.</summary>
    public void Refresh()
    {
        int set = Set;
        for (int i = 0; i < PerSet; i++)
        {
            ((TextBlock)_pads[i].Content).Text = _slots[set * PerSet + i].Label;
            Mark(_pads[i], set * PerSet + i == ActiveKey);
        }
        for (int i = 0; i < _sets.Length; i++) Mark(_sets[i], i == set);
        Mark(_use, !_cfgMode);
        Mark(_cfg, _cfgMode);
        _hint.Text = _cfgMode ? "Click a button to choose what it plays." : "Click a button to start it; click it again to stop it.";
    }

    /// <summary>Lights a button in the theme's primary colour, or returns it to its style.</summary>
    internal static void Mark(Control c, bool on)
    {
        if (on)
        {
            c.SetResourceReference(Control.BackgroundProperty, "PrimaryBrush");
            c.SetResourceReference(Control.ForegroundProperty, "OnPrimaryBrush");
        }
        else
        {
            c.ClearValue(Control.BackgroundProperty);
            c.ClearValue(Control.ForegroundProperty);
        }
    }
}
