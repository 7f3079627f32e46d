/*
 * Builds Excel workbooks with Syncfusion XlsIO from the connected drive's state and hands them to
 * a save-and-view service. GenerateDocument writes one row per memory, with columns taken from the
 * first memory's detail keys. GenerateCompareDocument lays the parameters of several files side by
 * side, aligns each later file to the rows of the first, and marks each value as matching it or
 * not. Both methods read CommonObjectService.ConnectedDrive, draw the same header block (picture,
 * drive name, creator, date, time, root folder path and editor note) and end by saving into a
 * MemoryStream. The private Set* helpers share the color fields below, so every highlighted range
 * gets bold text plus a fill and a font color.
 */
using System.Reflection;
using RC600_Editor.Services;
using Syncfusion.XlsIO;
using IApplication = Syncfusion.XlsIO.IApplication;
using IRange = Syncfusion.XlsIO.IRange;

namespace RC600_Editor.Classes;

public class DocumentGenerator
{
	// ── In-sheet highlight colors (Syncfusion.Drawing.Color) ─────────────
	private readonly Syncfusion.Drawing.Color _mainBgColor = Syncfusion.Drawing.Color.DarkRed;
	/// <summary>
	/// Matching values and first-file values share this fill, so only differing values change how a
	/// row looks.
	/// </summary>
	private readonly Syncfusion.Drawing.Color _sameBgColor = Syncfusion.Drawing.Color.LightGoldenrodYellow;
	private readonly ExcelKnownColors _sameTextColor = ExcelKnownColors.Black;
	private readonly Syncfusion.Drawing.Color _differentBgColor = Syncfusion.Drawing.Color.IndianRed;
	private readonly ExcelKnownColors _differentTextColor = ExcelKnownColors.White;
	private readonly Syncfusion.Drawing.Color _originalBgColor = Syncfusion.Drawing.Color.LightGoldenrodYellow;
	private readonly ExcelKnownColors _originalTextColor = ExcelKnownColors.Black;

	/// <summary>
	/// The first file in CompareRcFiles is the reference: its parameters fix the row order, and
	/// every later file gets a value column plus a match column beside it.
	/// </summary>
	public void GenerateCompareDocument()
	{
		var cultureInfo = System.Globalization.CultureInfo.CurrentCulture;
		// These match labels go beside each later file's value; they switch to French when the
		// current culture's two-letter language is "fr", in any case.
		string same = "Yes";
		string different = "No";

		if (string.Equals(cultureInfo.TwoLetterISOLanguageName, "FR", StringComparison.OrdinalIgnoreCase))
		{
			same = "Oui";
			different = "Non";
		}
		
		// Nothing is written without a connected drive; the drive is read again below and must
		// also hold at least one memory.
		if (CommonObjectService.ConnectedDrive == null) return;
		var compareRcFiles = CommonObjectService.ConnectedDrive.CompareRcFiles;
		var columnNames = new List<string> { "Group   ", "Section   ", "Parameter   " };

		bool firstTime = true;

		foreach (var rc in compareRcFiles)
		{
			// The structure is built before its name is read here and before its section groups
			// are walked further down.
			if (!rc.IsInitialized) rc.BuildStructure();
			columnNames.Add(rc.StringName);

			// Every file after the first adds a " = " column for its match label. With three files
			// the headers run Group, Section, Parameter, name0, name1, " = ", name2, " = ". The
			// trailing spaces in the first three names are part of the text, so autofit widens
			// those columns.
			if (!firstTime) columnNames.Add(" = ");

			firstTime = false;
		}

		var drive = CommonObjectService.ConnectedDrive;
		if (drive == null || !drive.MemoryCollection.Any()) return;

		var maxMemory = (drive.Is600) ? 6 : 5;
		// The file name carries the drive name and the local time down to the minute.
		string outputFileName = $"RC-Editor {drive.Name} compare {DateTime.Now:yyyyMMddHHmm}.xlsx";

		using (ExcelEngine engine = new ExcelEngine())
		{
			IApplication app = engine.Excel;
			app.DefaultVersion = ExcelVersion.Xlsx;

			IWorkbook workbook = app.Workbooks.Create(1);
			IWorksheet sheet = workbook.Worksheets[0];
			sheet.IsGridLinesVisible = false;

			var assembly = typeof(App).GetTypeInfo().Assembly;
			// The picture is optional: when the embedded resource cannot be read, the sheet is
			// built without it.
			var eyeStream = assembly.ReadResourceStream("the_eye.png");

			if (eyeStream != null)
			{
				sheet.Pictures.AddPicture(1, 1, eyeStream, 32, 32);
			}

			// The drive name fills a merged title across B1:N1 in large bold text.
			sheet.Range["B1:N1"].Merge();
			sheet.Range["B1"].Text = drive.Name;

			sheet.Range["B1"].CellStyle.Font.Bold = true;
			sheet.Range["B1"].CellStyle.Font.RGBColor = _mainBgColor;
			sheet.Range["B1"].CellStyle.Font.Size = 35;
			sheet.Range["B1"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
			sheet.Range["B1"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

			var hyperLink = sheet.HyperLinks.Add(sheet.Range["B2"]);
			hyperLink.Type = ExcelHyperLinkType.Url;
			hyperLink.Address = "https://www.looper-tools.example";
			hyperLink.ScreenTip = "Visit the RC-600 editor website";
			hyperLink.TextToDisplay = "www.looper-tools.example";

			sheet.Range["A3"].Text = "Created By";
			sheet.Range["A4"].Text = "Date";
			sheet.Range["A5"].Text = "Time";

			sheet.Range["B3"].Text = "RC-Editor " + AppVersionInfo.CurrentVersion;
			sheet.Range["B4"].Text = DateTime.Now.ToString("dd-MMM-yyyy");
			// The hh:mm tt format gives a 12-hour time with the culture's AM/PM designator.
			sheet.Range["B5"].Text = DateTime.Now.ToString("hh:mm tt");

			// The labels in A3:A5 get the highlight fill; the A3:B5 box then gets thin grey
			// borders on its outer edges only.
			SetHighLight(sheet.Range["A3:A5"]);
			sheet.Range["A3:A5"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
			sheet.Range["A3:A5"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

			sheet.Range["B3:B5"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
			sheet.Range["B3:B5"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

			// --- Borders ---
			sheet.Range["A3:B3"].CellStyle.Borders[ExcelBordersIndex.EdgeTop].LineStyle = ExcelLineStyle.Thin;
			sheet.Range["A5:B5"].CellStyle.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.Thin;
			sheet.Range["A3:A5"].CellStyle.Borders[ExcelBordersIndex.EdgeLeft].LineStyle = ExcelLineStyle.Thin;
			sheet.Range["B3:B5"].CellStyle.Borders[ExcelBordersIndex.EdgeRight].LineStyle = ExcelLineStyle.Thin;

			sheet.Range["A3:B3"].CellStyle.Borders[ExcelBordersIndex.EdgeTop].Color = ExcelKnownColors.Grey_25_percent;
			sheet.Range["A5:B5"].CellStyle.Borders[ExcelBordersIndex.EdgeBottom].Color = ExcelKnownColors.Grey_25_percent;
			sheet.Range["A3:A5"].CellStyle.Borders[ExcelBordersIndex.EdgeLeft].Color = ExcelKnownColors.Grey_25_percent;
			sheet.Range["B3:B5"].CellStyle.Borders[ExcelBordersIndex.EdgeRight].Color = ExcelKnownColors.Grey_25_percent;

			// --- Column names ---
			int colCount = columnNames.Count;
			// Header row 7 holds one cell per entry in columnNames, so colCount also sets how far
			// the header, the row borders and the autofit range reach.
			for (int i = 0; i < colCount; i++)
			{
				string columnName = columnNames[i];
				sheet.Range[7, i + 1].Text = columnName;
			}

			SetHighLight(sheet.Range[7, 1, 7, colCount]);
			sheet.Range[7, 1, 7, colCount].CellStyle.Font.Size = 14;
			sheet.Range[7, 1, 7, colCount].CellStyle.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.Medium;
			sheet.Range[7, 1, 7, colCount].CellStyle.Borders[ExcelBordersIndex.EdgeBottom].Color = ExcelKnownColors.Grey_25_percent;

			// --- Data (rows) ---
			int startRow = 8, currentRow = startRow;
			// The root folder path goes in D2, merged up to the last header column. The editor
			// note goes in a wrapped, bordered box merged from D3 to the same column over rows 3
			// to 5.
			sheet.Range[2, 4, 2, colCount].Merge();
			sheet.Range["D2"].Text = drive.RootFolderPath;
			var folderPathRange = sheet.Range[3, 4, 5, colCount];
			folderPathRange.Merge();
			folderPathRange.CellStyle.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.Thin;
			folderPathRange.CellStyle.Borders[ExcelBordersIndex.EdgeTop].LineStyle = ExcelLineStyle.Thin;
			folderPathRange.CellStyle.Borders[ExcelBordersIndex.EdgeLeft].LineStyle = ExcelLineStyle.Thin;
			folderPathRange.CellStyle.Borders[ExcelBordersIndex.EdgeRight].LineStyle = ExcelLineStyle.Thin;

			folderPathRange.CellStyle.Borders[ExcelBordersIndex.EdgeBottom].Color = ExcelKnownColors.Grey_25_percent;
			folderPathRange.CellStyle.Borders[ExcelBordersIndex.EdgeTop].Color = ExcelKnownColors.Grey_25_percent;
			folderPathRange.CellStyle.Borders[ExcelBordersIndex.EdgeLeft].Color = ExcelKnownColors.Grey_25_percent;
			folderPathRange.CellStyle.Borders[ExcelBordersIndex.EdgeRight].Color = ExcelKnownColors.Grey_25_percent;
			folderPathRange.CellStyle.Color = Syncfusion.Drawing.Color.LightGoldenrodYellow;

			folderPathRange.CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
			folderPathRange.CellStyle.VerticalAlignment = ExcelVAlign.VAlignTop;
			folderPathRange.CellStyle.WrapText = true;
			folderPathRange.RichText.Text = drive.EditorNote;

			// colCounter is the zero-based index of the file being written. endRow is set only
			// while writing the first file, as one past its last written row.
			int colCounter = -1, formulaCounter = -1, endRow = -1;
			// These map each parameter key of the first file to its value and to the sheet row it
			// was written on. Add throws on a repeated key, so keys within the first file must be
			// unique.
			Dictionary<string, RcValue> firstFileValue = new Dictionary<string, RcValue>();
			Dictionary<string, int> firstFileRow = new Dictionary<string, int>();
			int startRow2 = currentRow;
			bool valueFound = false, sameValue = false;
			foreach (var rc in compareRcFiles)
			{
				colCounter++;
				bool firstFile = colCounter == 0;
				// Each file restarts at the first data row; for later files that row is then
				// replaced by the one looked up by key.
				formulaCounter = -1;
				currentRow = startRow2;

				// Progress is reported per file with a 1-based count, e.g. "Compare 2 of 3".
				CommonObjectService.ViewModel.SendNotificationMessage(NotifyMessageLevel.Information, $"Compare {colCounter + 1} of {compareRcFiles.Count} : [{rc.Name}]");

				foreach (var @group in rc.SectionGroups)
				{
					foreach (var section in @group.Sections)
					{
						foreach (var parameter in section.AllValues)
						{
							formulaCounter++;
							string key = parameter.Key;
							sameValue = false;

							// The first file records every key. A later file writes only keys the
							// first file also has, at that key's row, so rows stay aligned even
							// when files list parameters in a different order.
							if (firstFile)
							{
								firstFileValue.Add(key, parameter);
								firstFileRow.Add(key, currentRow);
							}
							else
							{
								valueFound = firstFileValue.ContainsKey(key);
								if (valueFound)
								{
									// The match test compares the raw Value, not the DisplayValue,
									// against the first file's entry for the same key.
									sameValue = parameter.Value == firstFileValue[key].Value;
									currentRow = firstFileRow[key];
								}
								else
								{
									// A key absent from the first file is skipped entirely, so it
									// gets no row and no border.
									continue;
								}
							}


							if (firstFile)
							{
								//Original
								sheet.Range[currentRow, 1].Text = @group.Name;
								sheet.Range[currentRow, 2].Text = section.DisplayName;
								sheet.Range[currentRow, 3].Text = parameter.DisplayName;
							}


							// The first file goes in column D (4). The file at index n≥1 takes
							// column 4+2n−1 and the one after it: index 1 gets E and F, index 2
							// gets G and H, matching the header layout.
							int colNumber = firstFile ? 4 + colCounter : 4 + ((colCounter * 2) - 1);

							if (firstFile)
							{
								sheet.Range[currentRow, colNumber].Text = parameter.DisplayValue;
								SetOriginal(sheet.Range[currentRow, colNumber]);
							}
							else
							{
								var dataRange = sheet.Range[currentRow, colNumber, currentRow, colNumber + 1];
								if (valueFound)
								{
									sheet.Range[currentRow, colNumber].Text = parameter.DisplayValue;
									sheet.Range[currentRow, colNumber + 1].Text = (sameValue) ? same : different;
								}
								else
								{
									sheet.Range[currentRow, colNumber].Text = "";
									sheet.Range[currentRow, colNumber + 1].Text = "Not found";
								}

								// The value and label cells are styled together: light yellow when
								// the raw values match, red with white text otherwise.
								if (sameValue)
								{
									SetSame(dataRange);
								}
								else
								{
									SetDifferent(dataRange);
								}
								 
							}

							// Each written row is bordered across all header columns, so later
							// files redraw borders on rows the first file already bordered.
							var borderRange = sheet.Range[currentRow, 1, currentRow, colCount];

							borderRange.CellStyle.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.Thin;
							borderRange.CellStyle.Borders[ExcelBordersIndex.EdgeTop].LineStyle = ExcelLineStyle.Thin;
							borderRange.CellStyle.Borders[ExcelBordersIndex.EdgeLeft].LineStyle = ExcelLineStyle.Thin;
							borderRange.CellStyle.Borders[ExcelBordersIndex.EdgeRight].LineStyle = ExcelLineStyle.Thin;
							borderRange.CellStyle.Borders[ExcelBordersIndex.EdgeBottom].Color = ExcelKnownColors.Grey_25_percent;
							borderRange.CellStyle.Borders[ExcelBordersIndex.EdgeTop].Color = ExcelKnownColors.Grey_25_percent;
							borderRange.CellStyle.Borders[ExcelBordersIndex.EdgeLeft].Color = ExcelKnownColors.Grey_25_percent;
							borderRange.CellStyle.Borders[ExcelBordersIndex.EdgeRight].Color = ExcelKnownColors.Grey_25_percent;

							// currentRow steps down one row at a time only for the first file; for
							// later files it is overwritten from firstFileRow on the next matched
							// key.
							currentRow++;
							if (firstFile) endRow = currentRow;
						}
					}
				}
			}

			// The formatting and autofit below stop at the first file's end, since later files
			// only write into rows it created.
			currentRow = endRow;
			// --- Formatting ---
			sheet.Range[$"A{startRow - 1}:A{currentRow}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
			// Alignment runs from the header row (startRow − 1 = 7) down to currentRow.
			sheet.Range[$"B{startRow - 1}:B{currentRow}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;

			// --- Autofit columns ---
			sheet.Range[1, 1, 1, colCount].AutofitRows();
			// Row 1 is fitted to the 35-point title first; then the columns are fitted over the
			// header block, the column headers and the data.
			sheet.Range[1, 1, currentRow, colCount].AutofitColumns();
			// A6 is the active cell when the workbook is opened.
			sheet.Range["A6"].Activate();

			// --- Save to memory ---
			MemoryStream ms = new MemoryStream();
			// The workbook is written into memory and rewound to position 0 so the save service
			// reads it from the start.
			workbook.SaveAs(ms);
			ms.Position = 0;

			var saveService = new SaveService();

			// Saving and viewing run through the current application's dispatcher; when there is
			// no current application, nothing is saved.
			Application.Current?.Dispatcher.Dispatch(() =>
			{
				saveService.SaveAndView(outputFileName,
					"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ms);
			});

			// This message is sent right after the save is handed to the dispatcher.
			CommonObjectService.ViewModel.SendNotificationMessage(NotifyMessageLevel.Information, "Compare complete");
		}
	}

	/// <summary>
	/// Writes one row per memory of the connected drive, from row 8 down, with one column per key
	/// of the first memory's details. Nothing is written without a connected drive that holds at
	/// least one memory.
	/// </summary>
	public void GenerateDocument()
	{
		var drive = CommonObjectService.ConnectedDrive;
		if (drive == null || !drive.MemoryCollection.Any()) return;

		var maxMemory = (drive.Is600) ? 6 : 5;
		string outputFileName = $"RC-Editor {drive.Name} documentation {DateTime.Now:yyyyMMddHHmm}.xlsx";

		using (ExcelEngine engine = new ExcelEngine())
		{
			IApplication app = engine.Excel;
			app.DefaultVersion = ExcelVersion.Xlsx;

			IWorkbook workbook = app.Workbooks.Create(1);
			IWorksheet sheet = workbook.Worksheets[0];
			sheet.IsGridLinesVisible = false;

			var assembly = typeof(App).GetTypeInfo().Assembly;
			var eyeStream = assembly.ReadResourceStream("the_eye.png");

			if (eyeStream != null)
			{
				sheet.Pictures.AddPicture(1, 1, eyeStream, 32, 32);
			}

			sheet.Range["B1:N1"].Merge();
			sheet.Range["B1"].Text = drive.Name;

			
			
			sheet.Range["B1"].CellStyle.Font.Bold = true; 
			sheet.Range["B1"].CellStyle.Font.RGBColor = _mainBgColor;
			sheet.Range["B1"].CellStyle.Font.Size = 35;
			sheet.Range["B1"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
			sheet.Range["B1"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

			var hyperLink = sheet.HyperLinks.Add(sheet.Range["B2"]);

			hyperLink.Type = ExcelHyperLinkType.Url;
			hyperLink.Address = "https://www.looper-tools.example";
			hyperLink.ScreenTip = "Visit the RC-600 editor website";
			hyperLink.TextToDisplay = "www.looper-tools.example";

			sheet.Range["A3"].Text = "Created By";
			sheet.Range["A4"].Text = "Date";
			sheet.Range["A5"].Text = "Time";
			sheet.Range["B3"].Text = "RC-Editor " + AppVersionInfo.CurrentVersion;
			sheet.Range["B4"].Text = DateTime.Now.ToString("dd-MMM-yyyy");
			sheet.Range["B5"].Text = DateTime.Now.ToString("hh:mm tt");

			SetHighLight(sheet.Range["A3:A5"]);
			sheet.Range["A3:A5"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
			sheet.Range["A3:A5"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

			sheet.Range["B3:B5"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
			sheet.Range["B3:B5"].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

			// --- Borders ---
			sheet.Range["A3:B3"].CellStyle.Borders[ExcelBordersIndex.EdgeTop].LineStyle = ExcelLineStyle.Thin;
			sheet.Range["A5:B5"].CellStyle.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.Thin;
			sheet.Range["A3:A5"].CellStyle.Borders[ExcelBordersIndex.EdgeLeft].LineStyle = ExcelLineStyle.Thin;
			sheet.Range["B3:B5"].CellStyle.Borders[ExcelBordersIndex.EdgeRight].LineStyle = ExcelLineStyle.Thin;

			sheet.Range["A3:B3"].CellStyle.Borders[ExcelBordersIndex.EdgeTop].Color = ExcelKnownColors.Grey_25_percent;
			sheet.Range["A5:B5"].CellStyle.Borders[ExcelBordersIndex.EdgeBottom].Color = ExcelKnownColors.Grey_25_percent;
			sheet.Range["A3:A5"].CellStyle.Borders[ExcelBordersIndex.EdgeLeft].Color = ExcelKnownColors.Grey_25_percent;
			sheet.Range["B3:B5"].CellStyle.Borders[ExcelBordersIndex.EdgeRight].Color = ExcelKnownColors.Grey_25_percent;

			// --- Column names ---
			var header = drive.MemoryCollection.First().PopulateMemoryDetails();
			int colCount = header.Count;
			string[] headerKeys = header.Keys.ToArray();
			List<int> columnsThatAreNotes = new List<int>();

			for (int i = 0; i < colCount; i++)
			{
				string columnName = headerKeys[i];
				sheet.Range[7, i + 1].Text = columnName;
				
				// A header containing "note" in any case, e.g. "Memory Note", marks its 1-based
				// column for a yellow fill on every data row.
				if (columnName.Contains("note",StringComparison.InvariantCultureIgnoreCase))
				{
					columnsThatAreNotes.Add(i+1);
				}
			}
		 
			SetHighLight(sheet.Range[7, 1, 7, colCount]);
			sheet.Range[7, 1, 7, colCount].CellStyle.Font.Size = 14;

			sheet.Range[7, 1, 7, colCount].CellStyle.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.Medium;
			sheet.Range[7, 1, 7, colCount].CellStyle.Borders[ExcelBordersIndex.EdgeBottom].Color = ExcelKnownColors.Grey_25_percent;

			// --- Data (rows) ---
			int startRow = 8, currentRow = startRow;

			// The path line and the note box reach at least column G (7). With four columns they
			// still span D to G; with more columns they reach the last one.
			sheet.Range[2, 4, 2, Math.Max(colCount, 7)].Merge();
			sheet.Range["D2"].Text = drive.RootFolderPath;

			var folderPathRange = sheet.Range[3, 4, 5, Math.Max(colCount, 7)];
			folderPathRange.Merge();
			folderPathRange.CellStyle.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.Thin;
			folderPathRange.CellStyle.Borders[ExcelBordersIndex.EdgeTop].LineStyle = ExcelLineStyle.Thin;
			folderPathRange.CellStyle.Borders[ExcelBordersIndex.EdgeLeft].LineStyle = ExcelLineStyle.Thin;
			folderPathRange.CellStyle.Borders[ExcelBordersIndex.EdgeRight].LineStyle = ExcelLineStyle.Thin;
			folderPathRange.CellStyle.Borders[ExcelBordersIndex.EdgeBottom].Color = ExcelKnownColors.Grey_25_percent;
			folderPathRange.CellStyle.Borders[ExcelBordersIndex.EdgeTop].Color = ExcelKnownColors.Grey_25_percent;
			folderPathRange.CellStyle.Borders[ExcelBordersIndex.EdgeLeft].Color = ExcelKnownColors.Grey_25_percent;
			folderPathRange.CellStyle.Borders[ExcelBordersIndex.EdgeRight].Color = ExcelKnownColors.Grey_25_percent;
			folderPathRange.CellStyle.Color = Syncfusion.Drawing.Color.LightGoldenrodYellow;

			folderPathRange.CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
			folderPathRange.CellStyle.VerticalAlignment = ExcelVAlign.VAlignTop;
			folderPathRange.CellStyle.WrapText = true;
			folderPathRange.RichText.Text = drive.EditorNote;

			foreach (var memory in drive.MemoryCollection)
			{
				var values = memory.PopulateMemoryDetails();

				for (int i = 0; i < colCount; i++)
				{
					// Cells are written in header order, so column i+1 holds the value stored
					// under headerKeys[i].
					sheet.Range[currentRow, i + 1].Text = values[headerKeys[i]];
				}

				var borderRange = sheet.Range[currentRow, 1, currentRow, colCount];
				
				borderRange.CellStyle.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.Thin;
				borderRange.CellStyle.Borders[ExcelBordersIndex.EdgeTop].LineStyle = ExcelLineStyle.Thin;
				borderRange.CellStyle.Borders[ExcelBordersIndex.EdgeLeft].LineStyle = ExcelLineStyle.Thin;
				borderRange.CellStyle.Borders[ExcelBordersIndex.EdgeRight].LineStyle = ExcelLineStyle.Thin;
				borderRange.CellStyle.Borders[ExcelBordersIndex.EdgeBottom].Color = ExcelKnownColors.Grey_25_percent;
				borderRange.CellStyle.Borders[ExcelBordersIndex.EdgeTop].Color = ExcelKnownColors.Grey_25_percent;
				borderRange.CellStyle.Borders[ExcelBordersIndex.EdgeLeft].Color = ExcelKnownColors.Grey_25_percent;
				borderRange.CellStyle.Borders[ExcelBordersIndex.EdgeRight].Color = ExcelKnownColors.Grey_25_percent;

				// The note columns get their light yellow fill after the borders are set.
				foreach (var colno in columnsThatAreNotes)
				{
					sheet.Range[currentRow, colno].CellStyle.Color = Syncfusion.Drawing.Color.LightGoldenrodYellow;
				}

				currentRow++;
			}

			// --- Formatting ---
			sheet.Range[$"A{startRow - 1}:A{currentRow}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
			// By this point currentRow is one past the last memory row, so alignment covers the
			// header and every data row.
			sheet.Range[$"B{startRow - 1}:B{currentRow}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;

			// --- Autofit columns ---
			sheet.Range[1,1,1,colCount].AutofitRows();
			sheet.Range[1,1,currentRow,colCount].AutofitColumns();
			sheet.Range["A6"].Activate();
			// --- Save to memory ---
			MemoryStream ms = new MemoryStream();
			// The workbook is saved in memory and handed to the dispatcher as in the compare
			// sheet, but no completion message is sent.
			workbook.SaveAs(ms);
			ms.Position = 0;

			var saveService = new SaveService();

			Application.Current?.Dispatcher.Dispatch(() =>
			{
				saveService.SaveAndView(outputFileName,
					"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ms); 
			});
		}
	}

	/// <summary>
	/// This is the header style, bold white text on the dark red main color; that color is also
	/// used for the title font.
	/// </summary>
	private void SetHighLight(IRange range)
	{
		range.CellStyle.Font.Bold = true;
		range.CellStyle.Color = _mainBgColor;
		range.CellStyle.Font.Color = ExcelKnownColors.White;
	}

	/// <summary>
	/// Styles a later file's value and label when its raw value matches the first file's.
	/// </summary>
	private void SetSame(IRange range)
	{
		range.CellStyle.Font.Bold = true;
		range.CellStyle.Color = _sameBgColor;
		range.CellStyle.Font.Color = _sameTextColor;
	}

	/// <summary>
	/// Styles a later file's value and label when its raw value differs from the first file's.
	/// </summary>
	private void SetDifferent(IRange range)
	{
		range.CellStyle.Font.Bold = true;
		range.CellStyle.Color = _differentBgColor;
		range.CellStyle.Font.Color = _differentTextColor;
	}

	/// <summary>
	/// Styles the first file's reference values.
	/// </summary>
	private void SetOriginal(IRange range)
	{
		range.CellStyle.Font.Bold = true;

		range.CellStyle.Color = _originalBgColor;
		range.CellStyle.Font.Color = _originalTextColor;
	}
}
