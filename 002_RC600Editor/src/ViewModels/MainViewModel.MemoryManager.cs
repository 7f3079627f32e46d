using RC600_Editor.Classes;

namespace RC600_Editor.ViewModels;

public partial class MainViewModel
{
    public MemoryManagerSettings MemoryManagerSettings { get; } = new();

    /// <summary>
    /// Puts a value in the settings basket, or takes it out when it is there already.
    /// </summary>
    public void AddBasketValue(RcValue rcValue)
    {
        var basket = MemoryManagerSettings.BasketValues;
        var present = basket.FirstOrDefault(b => b.RcValue == rcValue);
        if (present != null)
            basket.Remove(present);
        else
            basket.Add(new RcBasketValue(rcValue));
    }

    /// <summary>
    /// Writes the compare workbook of the drive's compare list.
    /// </summary>
    public Task GenerateCompareDocumentAsync() => Task.Run(() => new DocumentGenerator().GenerateCompareDocument());
}
