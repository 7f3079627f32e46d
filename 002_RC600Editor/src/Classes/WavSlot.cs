/*
 * Models one bar or beat position of the studio timeline: an optional palette clip, start and end
 * play levels, a colour and labels, all raising PropertyChanged for binding. Each slot is tied to
 * the shared session through CommonObjectService. Selecting a slot makes it the session's
 * SelectedWavSlot, and changing an enabled level walks forward through the session's WavSlots so
 * later slots inherit it. Assigning a clip sets the levels from that clip, and RemoveCommand,
 * enabled only while a clip is present, clears it again.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Graphics;
using RC600_Editor.Services;

namespace RC600_Editor.Classes;


public class WavSlot : INotifyPropertyChanged
{
    private Color _backgroundColor = Colors.Violet;
    private int _barNumber = 0;
    private int _beatNumber = 0;

    private string _name;

    private int _playLevelStart = 100;
    private int _playLevelEnd = 100;
    /// <summary>
    /// An enabled level acts as an anchor: its own changes propagate forward, and it halts
    /// propagation arriving from earlier slots.
    /// </summary>
    private bool _playLevelStartEnabled = false;
    private bool _playLevelEndEnabled = false;

    private bool _isSelected = false;

    public System.Exception LastException;
    private PaletteItem _paletteItem;
    private bool _hasPaletteItem = false;

    public WavSlot()
    {
        // The can-execute check reads HasPaletteItem, whose setter calls ChangeCanExecute so the
        // command's state follows the clip.
        RemoveCommand = new Command(() =>
        {
            Remove();
        }, () => HasPaletteItem);
    }

    void Remove()
    {
        PaletteItem = null;
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            _isSelected = value;
            // True hands the selection to the session, whose setter clears the other slots and
            // sets this one true again; the session's equality guard ends that re-entry. Setting
            // false does not clear the session's selection.
            if (_isSelected)
            {
                CommonObjectService.ViewModel.WavStudio.Session.SelectedWavSlot = this;
            }
            OnPropertyChanged();
        }
    }

    public bool PlayLevelStartEnabled
    {
        get => _playLevelStartEnabled;
        set
        {
            _playLevelStartEnabled = value;
            OnPropertyChanged();
        }
    }
    public bool PlayLevelEndEnabled
    {
        get => _playLevelEndEnabled;
        set
        {
            _playLevelEndEnabled = value;
            OnPropertyChanged();
        }
    }

    public int PlayLevelStart
    {
        get => _playLevelStart;
        set
        {
            _playLevelStart = value;
            if (PlayLevelStartEnabled)
            {
                SetPlayLevelsForward(true);
            }
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Copies this slot's start level (isStart) or end level onto the following slots in the
    /// session list; with isStart, an unanchored end on this slot takes the value too. The walk
    /// stops at the first later slot with its start enabled, or after setting the start of one with
    /// its end enabled. Example: start 80 is set on anchored slot 0, slots 1 and 2 are unanchored
    /// and slot 3 is start-anchored; slots 1 and 2 get 80 for both levels and slot 3 is untouched.
    /// </summary>
    public void SetPlayLevelsForward(bool isStart)
    {
        var newVal = isStart ? PlayLevelStart : PlayLevelEnd;
        if (isStart && !PlayLevelEndEnabled)
            PlayLevelEnd = newVal;
        var slotIndex = CommonObjectService.ViewModel.WavStudio.Session.WavSlots.IndexOf(this);
        for (int i = slotIndex + 1; i < CommonObjectService.ViewModel.WavStudio.Session.WavSlots.Count; i++)
        {
            var otherSlot = CommonObjectService.ViewModel.WavStudio.Session.WavSlots[i];
            if (otherSlot.PlayLevelStartEnabled)
                break;
            // These assignments never propagate further, because a later slot's setter only
            // propagates when that level is enabled, and that case has already ended the walk.
            if (otherSlot.PlayLevelStart != newVal)
                otherSlot.PlayLevelStart = newVal;
            if (otherSlot.PlayLevelEndEnabled)
                break;
            if (otherSlot.PlayLevelEnd != newVal)
                otherSlot.PlayLevelEnd = newVal;
        }
    }

    public int PlayLevelEnd
    {
        get => _playLevelEnd;
        set
        {
            _playLevelEnd = value;
            if (PlayLevelEndEnabled)
            {
                SetPlayLevelsForward(false);
            }
            OnPropertyChanged();
        }
    }

    public int BarNumber
    {
        get => _barNumber;
        set
        {
            _barNumber = value;
            OnPropertyChanged();
        }
    }

    public int BeatNumber
    {
        get => _beatNumber;
        set
        {
            _beatNumber = value;
            OnPropertyChanged();
        }
    }

    public Color BackgroundColor
    {
        get => _backgroundColor;
        set
        {
            _backgroundColor = value;
            OnPropertyChanged();
        }
    }

    public string Name
    {
        get => _name;
        set
        {
            _name = value;
            OnPropertyChanged();
        }
    }

    public bool HasPaletteItem
    {
        get => _hasPaletteItem;
        set
        {
            _hasPaletteItem = value;
            OnPropertyChanged();
            ((Command)RemoveCommand).ChangeCanExecute();
        }
    }

    /// <summary>
    /// Assigning a clip enables the start level and sets it, and the end level unless that is
    /// enabled, to the clip's play level. This spreads that level to the following slots.
    /// Assigning null leaves the levels unchanged.
    /// </summary>
    public PaletteItem PaletteItem
    {
        get => _paletteItem;
        set
        {
            _paletteItem = value;
            HasPaletteItem = value != null;
            if (HasPaletteItem)
            {
                // The start level is enabled first so that the PlayLevelStart assignment below
                // propagates the clip's level forward.
                PlayLevelStartEnabled = true;
                PlayLevelStart = value.PlayLevel;
                if (!PlayLevelEndEnabled)
                    PlayLevelEnd = value.PlayLevel;
            }
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Returns 0 when there is no clip or no WavInfo; WavSamples follows the same rule.
    /// </summary>
    public float WavDuration
    {
        get
        {
            float result = 0;
            if (HasPaletteItem)
            {
                if (PaletteItem.WavInfo != null)
                {
                    result = (float)PaletteItem.WavInfo.Duration;
                }
            }
            return result;
        }
    }

    public long WavSamples
    {
        get
        {
            long result = 0;
            if (HasPaletteItem)
            {
                if (PaletteItem.WavInfo != null)
                {
                    result = PaletteItem.WavInfo.SampleCount;
                }
            }
            return result;
        }
    }

    public ICommand RemoveCommand { get; private set; }
    /// <summary>
    /// Filled in by the session when it builds the slots: the slot's own length in seconds and in
    /// 44.1 kHz samples, kept separate from the clip's WavDuration and WavSamples.
    /// </summary>
    public float SlotDuration { get; internal set; }
    public long SlotSamples { get; internal set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void OnPropertyChanged([CallerMemberName] string name = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
