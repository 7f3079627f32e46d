using System;
using System.Linq;
using System.Reflection.Metadata;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using CommunityToolkit.Maui;
using RC600_Editor.Classes;
using RC600_Editor.ViewModels;

namespace RC600_Editor.Views;

public partial class MemoryManagerPage : ContentView, IHostedView
{
    private readonly MainViewModel _mainViewModel;
    
    public MemoryManagerPage(MainViewModel mainViewModel)
    {
        // Fails at construction, so the page is never bound to a null view model.
        _mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
        
        InitializeComponent();
        // Set after InitializeComponent so the XAML bindings resolve against the view model once
        // the elements exist.
        BindingContext = _mainViewModel;
    }
    
    public async Task OnActivatedAsync()
    {
        InvalidateMeasure();
        // Yields so the measure pass requested above can run before the caller continues.
        await Task.Yield();
    }

    private void Label_Tapped(object sender, TappedEventArgs e)
    {
        if (sender is Label label)
        {
            // Find the CheckBox within the tapped Grid
            var checkBox = label.Parent.GetVisualTreeDescendants()
                .Where(d => d is CheckBox).FirstOrDefault() as CheckBox;
            // Only the first CheckBox under the label's parent is toggled; if none exists, the tap
            // does nothing.
            if (checkBox != null)
            {
                // Toggle the IsChecked property
                checkBox.IsChecked = !checkBox.IsChecked;
            }
        }
    }

    private void OnRemoveFromBasketClicked(object sender, EventArgs e)
    {
        try
        {
            if (sender is ImageButton imageButton)
            {
                // Buttons without an RcBasketValue context are ignored.
                if (imageButton.BindingContext is RcBasketValue bindedItem)
                {
                    _mainViewModel.AddBasketValue(bindedItem.RcValue);
                }
            }
        }
        catch (Exception ex)
        {
            // Reported to the user rather than rethrown out of the event handler.
            _mainViewModel.SendNotificationMessage(NotifyMessageLevel.Error, "Memory basket operation failed", ex);
        }
    }
}
