namespace RC600_Editor.RCDrummer.Classes
{
    public partial class GridResolutionItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        /// <summary>
        /// A plain field, not an observable property, so changing it raises no change notification
        /// to bound views.
        /// </summary>
        public bool IsDefault;

        /// <summary> Gets or sets the value of the Text property. </summary>
        [global::CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string? _text = string.Empty;

        /// <summary>
        /// The toolkit generates the ToolTipText property from this field.
        /// </summary>
        [global::CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string? _toolTipText = string.Empty;

        /// <summary> Gets or sets the value of the Group property. </summary>
        [global::CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        public partial string? Group { get; set; }

        /// <summary> Gets or sets the value of the TicksPerSlot property. </summary>
        [global::CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        public partial int TicksPerSlot { get; set; }

        /// <summary>
        /// Stays null until assigned.
        /// </summary>
        public GridMode? Mode = null;
    }
}
