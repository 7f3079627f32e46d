using RC600_Editor.Classes;

namespace RC600_Editor.ViewModels;

public partial class MainViewModel
{
    public MemoryManagerSettings MemoryManagerSettings { get; } = new();

    /// <summary>
    /// Puts a value in the settings basket (one value a key), or takes it out when its key is
    /// already there.
    /// </summary>
    public void AddBasketValue(RcValue rcValue)
    {
        var basketValue = MemoryManagerSettings.BasketValues.FirstOrDefault(b => b.Key == rcValue.Key);
        if (basketValue != null)
        {
            MemoryManagerSettings.BasketValues.Remove(basketValue);
            basketValue.RcValue.IsBasketValue = false;
            return;
        }
        MemoryManagerSettings.BasketValues.Add(new RcBasketValue(rcValue));
        rcValue.IsBasketValue = true;
    }

    /// <summary>
    /// Gives the target memory the basket's values (matched by key) and saves it.
    /// </summary>
    public async Task CopyBasketValuesAsync(RcFile target)
    {
        target.EnsureInitialized();
        foreach (var basketValue in MemoryManagerSettings.BasketValues)
            if (target.GetRcValueByKey(basketValue.Key) is { } value)
                value.Value = basketValue.RcValue.Value;
        await target.Save();
    }

    /// <summary>
    /// Writes the compare workbook of the drive's compare list.
    /// </summary>
    public Task GenerateCompareDocumentAsync() => RunDocumentAsync(generator => generator.GenerateCompareDocument());

    /// <summary>
    /// Writes the workbook documenting every memory of the drive.
    /// </summary>
    public Task GenerateDocumentAsync() => RunDocumentAsync(generator => generator.GenerateDocument());

    /// <summary>
    /// Workbooks are written off the UI thread; a failure is reported, not lost.
    /// </summary>
    private Task RunDocumentAsync(Action<DocumentGenerator> generate) => Task.Run(() =>
    {
        try
        {
            generate(new DocumentGenerator());
        }
        catch (Exception ex)
        {
            SendNotificationMessage(NotifyMessageLevel.Error, "Writing the workbook failed", ex);
        }
    });
}
