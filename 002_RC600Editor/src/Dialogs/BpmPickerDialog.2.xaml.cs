/*
 * Builds the popup's styles, header, list content and footer in code.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using RC600_Editor.Classes;
using Syncfusion.Maui.Popup;

namespace RC600_Editor.Dialogs;

public partial class BpmPickerDialog : SfPopup
{
    /// <summary>
    /// Sets instance first, because every BackgroundBrush binding captures it as Source.
    /// </summary>
    private void InitializeComponent()
    {
        instance = this;

		static T InColumn<T>(T view, int column) where T : BindableObject
		{
			Microsoft.Maui.Controls.Grid.SetColumn(view, column);
			return view;
		}

		T BindBackground<T>(T view) where T : BindableObject
		{
			view.SetBinding(VisualElement.BackgroundProperty, new Binding
			{
				Source = instance,
				Path = "BackgroundBrush"
			});
			return view;
		}
        
		// INFO: POPUP CUSTOM STYLE
		this.SetDynamicResource(VisualElement.StyleProperty, "PopupStyle");
		MinimumWidthRequest = 600;
        MinimumHeightRequest = 500;
		
		ShowHeader = true;
        ShowFooter = true;
        FooterHeight = 60;
        
		StaysOpen = true;

		
		
		
		// INFO: DECLINE BUTTON STYLE
		var buttonStyle = new Style(typeof(Syncfusion.Maui.Buttons.SfButton))
		{
			Setters =
			{
				new Setter
				{
					Property = Syncfusion.Maui.Buttons.SfButton.CornerRadiusProperty,
					Value = new Microsoft.Maui.CornerRadius(6)
				},
				new Setter
				{
				    Property = Syncfusion.Maui.Buttons.SfButton.HeightRequestProperty,
				    Value = 40
				},
				new Setter
				{
				    Property = Syncfusion.Maui.Buttons.SfButton.MinimumWidthRequestProperty,
				    Value = 126
				},
				
				new Setter
				{
					Property = Syncfusion.Maui.Buttons.SfButton.BackgroundProperty,
					Value = Color.FromArgb("#FFFFFF")
				},
				new Setter
				{
					Property = Syncfusion.Maui.Buttons.SfButton.StrokeProperty,
					Value = (Color)Application.Current.Resources["PrimaryDark"]		// StrokeColor
				},
				new Setter
				{
					Property = Syncfusion.Maui.Buttons.SfButton.StrokeThicknessProperty,
					Value = 0
				},
				new Setter
				{
				    Property = Syncfusion.Maui.Buttons.SfButton.TextColorProperty,
				    Value = (Color)Application.Current.Resources["Gray700"]
				},
				new Setter
				{
					Property = Syncfusion.Maui.Buttons.SfButton.FontSizeProperty,
				    Value = 12
				},
				new Setter
				{
					Property = Syncfusion.Maui.Buttons.SfButton.FontFamilyProperty,
					Value = "Roboto-Medium"
				},
				
				new Setter
				{
					Property = VisualStateManager.VisualStateGroupsProperty,
					Value = new VisualStateGroupList
					{
						new VisualStateGroup
						{
							Name = "CommonStates",
							States =
							{
								new VisualState
								{
									Name = "Normal",
								},
								new VisualState
								{
									Name = "Disabled",
								},
								new VisualState
								{
									Name = "PointerOver",
								},
								new VisualState
								{
									Name = "Hovered",
									Setters =
									{
										new Setter
										{
										    Property = Syncfusion.Maui.Buttons.SfButton.TextColorProperty,
										    Value = (Color)Application.Current.Resources["Gray700"]
										},
										new Setter
										{
											Property = Syncfusion.Maui.Buttons.SfButton.BackgroundProperty,
											Value = Brush.LightGoldenrodYellow
										},
										new Setter
										{
											Property = Syncfusion.Maui.Buttons.SfButton.StrokeProperty,
											Value = (Color)Application.Current.Resources["PrimaryDark"]		// StrokeColor
										},
										new Setter
										{
											Property = Syncfusion.Maui.Buttons.SfButton.StrokeThicknessProperty,
											Value = 3
										},
									}
								}
							}
						}
					}
				}
			}
		};
		Resources.Add("DeclineButtonStyle", buttonStyle);
		
		
		
		// INFO: BPM ITEM STYLE
        var bpmItemStyle = new Style(typeof(Syncfusion.Maui.Buttons.SfButton))
        {
            Setters =
            {
                new Setter
                {
                    Property = Syncfusion.Maui.Buttons.SfButton.TextProperty,
                    Value = new Binding("Info")
                },
                new Setter
				{
					Property = View.MarginProperty,
					Value = new Thickness(6, 0)
				},
				new Setter
				{
					Property = View.HorizontalOptionsProperty,
					Value = LayoutOptions.Fill
				},
				new Setter
				{
					Property = Syncfusion.Maui.Buttons.SfButton.CornerRadiusProperty,
					Value = new Microsoft.Maui.CornerRadius(6)
				},
				new Setter
				{
					Property = VisualElement.HeightRequestProperty,
					Value = 40
				},
				new Setter
				{
					Property = VisualElement.MinimumWidthRequestProperty,
					Value = 126
				},
				new Setter
				{
				    Property = Syncfusion.Maui.Buttons.SfButton.BackgroundProperty,
				    Value = new Binding
				    {
				        Source = instance,
				        Path = "BackgroundBrush"
				    }
				},
                new Setter
				{
					Property = Syncfusion.Maui.Buttons.SfButton.TextColorProperty,
				    Value = Color.FromArgb("#FFFFFF")
				},
				new Setter
				{
					Property = Syncfusion.Maui.Buttons.SfButton.FontSizeProperty,
				    Value = 12
				},
				new Setter
				{
					Property = Syncfusion.Maui.Buttons.SfButton.FontFamilyProperty,
					Value = "Roboto-Medium"
				},
				
				new Setter
				{
					Property = VisualStateManager.VisualStateGroupsProperty,
					Value = new VisualStateGroupList
					{
						new VisualStateGroup
						{
							Name = "CommonStates",
							States =
							{
								new VisualState
								{
									Name = "Normal",
								},
								new VisualState
								{
									Name = "Disabled",
								},
								new VisualState
								{
									Name = "PointerOver",
								},
								new VisualState
								{
									Name = "Hovered",
									Setters =
									{
										new Setter
										{
										    Property = Syncfusion.Maui.Buttons.SfButton.TextColorProperty,
										    Value = (Color)Application.Current.Resources["Gray700"]
										},
										new Setter
										{
											Property = Syncfusion.Maui.Buttons.SfButton.BackgroundProperty,
											Value = Brush.LightGoldenrodYellow
										},
										new Setter
										{
											Property = Syncfusion.Maui.Buttons.SfButton.StrokeProperty,
											Value = (Color)Application.Current.Resources["PrimaryDark"]		// StrokeColor
										},
										new Setter
										{
											Property = Syncfusion.Maui.Buttons.SfButton.StrokeThicknessProperty,
											Value = 2
										},
									}
								}
							}
						}
					}
				}
			}
		};
		Resources.Add("BpmItemStyle", bpmItemStyle);
		
		
		
		// INFO: ACCEPT BUTTON STYLE
		var DONEButtonStyle = new Style(typeof(Syncfusion.Maui.Buttons.SfButton))
		{
			Setters =
			{
				new Setter
				{
					Property = Syncfusion.Maui.Buttons.SfButton.CornerRadiusProperty,
					Value = new Microsoft.Maui.CornerRadius(6)
				},
				new Setter
				{
				    Property = Syncfusion.Maui.Buttons.SfButton.HeightRequestProperty,
				    Value = 40
				},
				new Setter
				{
				    Property = Syncfusion.Maui.Buttons.SfButton.MinimumWidthRequestProperty,
				    Value = 126
				},
				new Setter
				{
					Property = Syncfusion.Maui.Buttons.SfButton.BackgroundProperty,
					Value = new Binding
				    {
				        Source = instance,
				        Path = "BackgroundBrush"
				    }
				},
				new Setter
				{
					Property = Syncfusion.Maui.Buttons.SfButton.StrokeProperty,
					Value = Brush.GhostWhite
				},
				new Setter
				{
					Property = Syncfusion.Maui.Buttons.SfButton.StrokeThicknessProperty,
					Value = 0
				},
				new Setter
				{
					Property = Syncfusion.Maui.Buttons.SfButton.TextColorProperty,
				    Value = Color.FromArgb("#FFFFFF")
				},
				new Setter
				{
				    Property = Syncfusion.Maui.Buttons.SfButton.FontSizeProperty,
				    Value = 12
				},
				new Setter
				{
					Property = Syncfusion.Maui.Buttons.SfButton.FontFamilyProperty,
					Value = "Roboto-Medium"
				},
				
				new Setter
				{
					Property = VisualStateManager.VisualStateGroupsProperty,
					Value = new VisualStateGroupList
					{
						new VisualStateGroup
						{
							Name = "CommonStates",
							States =
							{
								new VisualState
								{
									Name = "Normal",
								},
								new VisualState
								{
									Name = "Disabled",
								},
								new VisualState
								{
									Name = "PointerOver",
								},
								new VisualState
								{
									Name = "Hovered",
									Setters =
									{
										new Setter
										{
										    Property = Syncfusion.Maui.Buttons.SfButton.TextColorProperty,
										    Value = (Color)Application.Current.Resources["Gray700"]
										},
										new Setter
										{
											Property = Syncfusion.Maui.Buttons.SfButton.BackgroundProperty,
											Value = Brush.LightGoldenrodYellow
										},
										new Setter
										{
											Property = Syncfusion.Maui.Buttons.SfButton.StrokeProperty,
											Value = (Color)Application.Current.Resources["PrimaryDark"]		// StrokeColor
										},
										new Setter
										{
											Property = Syncfusion.Maui.Buttons.SfButton.StrokeThicknessProperty,
											Value = 3
										},
									}
								}
							}
						}
					}
				}
			}
		};
		Resources.Add("AcceptButtonStyle", DONEButtonStyle);
		
		
		
		// INFO: Numeric Entry CUSTOM STYLE
		var entryStyle = new Style(typeof(Syncfusion.Maui.Inputs.SfNumericEntry))
        {
            Setters =
            {
                new Setter
                {
                    Property = Syncfusion.Maui.Inputs.SfNumericEntry.HorizontalOptionsProperty,
                    Value = LayoutOptions.Fill
                },
                new Setter
                {
                    Property = Syncfusion.Maui.Inputs.SfNumericEntry.PlaceholderProperty,
                    Value = "bpm"
                },
                new Setter
                {
                    Property = Syncfusion.Maui.Inputs.SfNumericEntry.WidthRequestProperty,
                    Value = 160
                },
                new Setter
                {
                    Property = Syncfusion.Maui.Inputs.SfNumericEntry.UpDownPlacementModeProperty,
                    Value = Syncfusion.Maui.Inputs.NumericEntryUpDownPlacementMode.Inline
                },
                new Setter
                {
                    Property = Syncfusion.Maui.Inputs.SfNumericEntry.MaximumProperty,
                    Value = 300d
                },
                new Setter
                {
                    Property = Syncfusion.Maui.Inputs.SfNumericEntry.MinimumProperty,
                    Value = 40d
                },
                new Setter
                {
                    Property = Syncfusion.Maui.Inputs.SfNumericEntry.CustomFormatProperty,
                    Value = "N1"
                },
            }
        };
        Resources.Add("EntryStyle", entryStyle);
        
		
		
		
		HeaderTemplate = new DataTemplate(() =>
		{
			return BindBackground(new Microsoft.Maui.Controls.Grid
			{
				Padding = new Thickness(12, 6),
				
				AutomationId = "header_grid",
				
				ColumnDefinitions =
				{
					new ColumnDefinition { Width = GridLength.Star },
					new ColumnDefinition {Width=GridLength.Auto}
				},
				
				Children =
				{
					new Microsoft.Maui.Controls.Label
					{
						FontSize = 20,
						FontFamily = "DiodrumSemibold",
						TextColor = (Color)Application.Current.Resources["Gray700"],

						Text = "Тембп треков",
						
						VerticalOptions = LayoutOptions.Center,
					}
				}
			});
		});
		
		
		
		
		
		ContentTemplate = new DataTemplate(() =>
		{
		    var lyt = BindBackground(new Microsoft.Maui.Controls.Grid
		    {
		        Padding = new Thickness(0,0, 0, 0),
		        
		        AutomationId = "content_grid",
		        
		        ColumnDefinitions =
				{
					new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) },
					new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) }
				},
		        
		        Children =
				{
				    
				}
		    });
		    
		    var list2 = new Microsoft.Maui.Controls.ListView
		    {
		        BackgroundColor = Colors.Transparent,
						
				RowHeight = 50,
				
				Header = new Microsoft.Maui.Controls.Grid
				{
					ColumnDefinitions =
					{
						new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) },
						new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) }
					},
					Padding = new Thickness(0, 0, 6, 0),
					
					Children =
					{
						new Microsoft.Maui.Controls.Label
						{
							Text = "Трек",
							TextColor = (Color)Application.Current.Resources["Gray500"],
							FontSize = 14,
							FontFamily = "DiodrumMedium",
	
							HorizontalOptions = LayoutOptions.Start,
							VerticalOptions = LayoutOptions.Center,
						},
						InColumn(new Microsoft.Maui.Controls.Label
						{
							Text = "bpm",
							TextColor = (Color)Application.Current.Resources["Gray500"],
							FontSize = 14,
							FontFamily = "DiodrumMedium",
	
							HorizontalOptions = LayoutOptions.Start,
							VerticalOptions = LayoutOptions.Center,
						}, 1)
					},
				}
		    };
		    
			
			var list1 = new Microsoft.Maui.Controls.ListView
		    {
		        BackgroundColor = Colors.Transparent,
						
				RowHeight = 50,
				
				ItemTemplate = new DataTemplate(() =>
				{
					var grid = new Microsoft.Maui.Controls.Grid
					{
						Padding = new Thickness(1, 6),
						
						ColumnDefinitions =
						{
							new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) },
							new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) }
						},
						
						Children =
						{
							new Microsoft.Maui.Controls.StackLayout
							{
								Orientation = StackOrientation.Horizontal,
								Padding = new Thickness(6, 0),
								
								Children =
								{
									new Syncfusion.Maui.Buttons.SfButton
									{
										Background = (Color)Application.Current.Resources["Gray400"],
										
										CornerRadius = 6,
										HeightRequest = 40,
										MinimumWidthRequest = 126,
										HorizontalOptions = LayoutOptions.Fill,
										
										StrokeThickness = 0,
										
										TextColor = Color.FromArgb("#FFFFFF"),
										
										FontSize = 12,
										FontFamily = "Roboto-Medium",
										
										Style = (Style)Resources["BpmItemStyle"]
									}
								}
							},
							
							InColumn(new Microsoft.Maui.Controls.StackLayout
							{
								Orientation = StackOrientation.Horizontal,
								Padding = new Thickness(6, 0),
								
								Children =
								{
									new Syncfusion.Maui.Inputs.SfNumericEntry
									{
										
										Style = (Style)Resources["EntryStyle"],
									},
									
									new Image
									{
										Source = "arrow_down",
										Aspect = Aspect.AspectFit,
										WidthRequest = 6,
										HeightRequest = 6,
										VerticalOptions=LayoutOptions.Center
									}
								}
							}, 1)
						}
					};
					return grid;
				}),
				
		        ItemsSource = list,
			};
			
			
			
			
			
			
            var switcher = new ResponsiveSwitcher(list1, list2)
            {
                MinimumSwitchWidth = 700
            };
            
            
            
            
            
		    lyt.Children.Add(new Microsoft.Maui.Controls.Grid
		    {
				Children =
				{
				}
			});
			
			
		    lyt.Children.Add(list1);
            lyt.Children.Add(switcher);
            
            
            
			return lyt;
		});
		
		
		
		
		
		
		FooterTemplate = new DataTemplate(() =>
		{
			return new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.Fill,
				VerticalOptions = LayoutOptions.Center,
				Spacing = 0,
				BackgroundColor = Colors.Transparent,
				
				Padding = new Thickness(12, 0, 12, 12),
				
				Children =
				{
					BindBackground(new Microsoft.Maui.Controls.Grid
					{
		                WidthRequest = 220,
						
						VerticalOptions = LayoutOptions.Center,
						HorizontalOptions = LayoutOptions.Start,
		                
						ColumnDefinitions =
						{
							new ColumnDefinition {Width=new GridLength(126, GridUnitType.Star)},
							new ColumnDefinition { Width = new GridLength(8, GridUnitType.Star) },
							new ColumnDefinition {Width=new GridLength(126, GridUnitType.Star)}
						},
						
						Children = {
							new Syncfusion.Maui.Buttons.SfButton
							{
								VerticalOptions = LayoutOptions.Center,
								HorizontalOptions = LayoutOptions.Fill,

								Style = (Microsoft.Maui.Controls.Style)Resources["DeclineButtonStyle"],
								
								Text = "Отмена",
								
								ZIndex = 2,
								
								
							},
							
							InColumn(new Syncfusion.Maui.Buttons.SfButton
							{
								Background = (Color)Application.Current.Resources["Gray400"],
								IsEnabled = false,
								
								VerticalOptions = LayoutOptions.Center,
								HorizontalOptions = LayoutOptions.Fill,

								Style = (Microsoft.Maui.Controls.Style)Resources["AcceptButtonStyle"],
								
								Text = "ОК",
								
								ZIndex = 2,
								
								
							}, 2),
						}
		            }),
		            new StackLayout
					{
						HeightRequest=120,
					}
				}
			};
		});
    }
}
