using RC600_Editor.Classes;
using RC600_Editor.ViewModels;
using System;
using Syncfusion.Maui.Accordion;

namespace RC600_Editor.Views;

public partial class TaskView : ContentView
{
    /// <summary>
    /// One ViewModel per view, created here rather than bound from outside; the page's
    /// BindingContext is an RcFile, so the common section gets its own context instead.
    /// </summary>
    private readonly TaskCommonViewModel _commonVm = new();

    public TaskView()
    {
        InitializeComponent();

        // Ensure the section is bound to the common ViewModel
        taskViewSectionCommon.BindingContext = _commonVm;

        // Watch BindingContext to attach/detach monitoring
        this.BindingContextChanged += View_BindingContextChanged;
    }

    /// <summary>
    /// Any non-RcFile context, including null, detaches the ViewModel so it stops following the
    /// previous file.
    /// </summary>
    void View_BindingContextChanged(object? sender, EventArgs e)
    {
        if (BindingContext is RcFile rcFile)
        {
            _commonVm.Attach(rcFile);
        }
        else
        {
            _commonVm.Attach(null);
        }
    }

    // Detach to avoid retaining references during app/view shutdown.
    public void Cleanup()
    {
        try
        {
            this.BindingContextChanged -= View_BindingContextChanged;
            // Dispose is called only here, so skipping Cleanup leaves the ViewModel attached.
            _commonVm.Dispose();
        }
        catch (System.Exception)
        {
            // swallow exceptions during shutdown to avoid throwing inside OnClose
        }
    }
}
