/*
 * Views get async activation hooks; deactivation by default does nothing.
 */
namespace RC600_Editor.Classes;
public interface IHostedView
{
    public Task OnActivatedAsync();
    public Task OnDeactivatedAsync()
    { return Task.CompletedTask; }
}
