/*
 * Window that sends a trace to a fixed server: on the upload click it asks the model to save its
 * CAN trace as a date-named CSV, zips that file into a same-named archive, and posts the archive
 * with brand, model, trace type and comment as multipart form data. A non-success HTTP status is
 * shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace MelneVan
{
	/// <summary>
	/// Interaction logic for ServerUpload.xaml
	/// </summary>
	public partial class ServerUpload : Window
	{
		private CanDataModel dm;

		public ServerUpload(CanDataModel _dm)
		{
			dm = _dm;
			this.InitializeComponent();
			FileNameLbl.Content = "V" + dm.DateNow() + ".csv";
		}

		private void Uploadbutton_Click(object sender, RoutedEventArgs e)
		{
			string DB_HOST = "203.0.113.23";

			// The CSV and ZIP are written relative to the current working directory;
			// FileMode.Create overwrites an archive of the same name.
			String filePath = dm.DateNow() + ".csv";
			dm.SaveCanTrace(filePath);

			// Compress to ZIP file
			string FileName = System.IO.Path.GetFileNameWithoutExtension(filePath) + ".zip";
			using (FileStream zipToOpen = new FileStream(FileName, FileMode.Create))
			{
				using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Create))
				{
					ZipArchiveEntry traceEntry = archive.CreateEntry(filePath, CompressionLevel.Optimal);
					FileStream fs = new FileStream(filePath, FileMode.Open);
					using (BinaryReader r = new BinaryReader(fs))
					{
						using (BinaryWriter w = new BinaryWriter(traceEntry.Open()))
						{
							// Reads the whole CSV into memory in one call; disposing the reader
							// also closes fs.
							w.Write(r.ReadBytes((int)r.BaseStream.Length));
						}
					}
				}
			}

			var values = new[] {
				new KeyValuePair<string, string>("Brand", BrandCb.SelectedItem.ToString()),
				new KeyValuePair<string, string>("Model", ModelTb.Text),
				new KeyValuePair<string, string>("Type", (TraceTypeCb.SelectedItem as ComboBoxItem).Content.ToString()),
				new KeyValuePair<string, string>("Comment", ComentTb.Text)
			};

			using (var client = new HttpClient())
			using (var formData = new MultipartFormDataContent())
			using (var fileStream = new FileStream(FileName, FileMode.Open))
			{
				// The four text fields go first, then the archive as the file part named by
				// FileName.
				foreach (var value in values)
					formData.Add(new StringContent(value.Value), value.Key);

				// "file" parameter name should be the same as the server side input parameter name
				formData.Add(new StreamContent(fileStream), "file", FileName);
				client.BaseAddress = new Uri("http://" + DB_HOST + ":80/");
				var response = client.PostAsync("/BRADETOCanTrace/mvc/CanTrace/Create", formData).Result;
				if (!response.IsSuccessStatusCode)
				{
					MessageBox.Show(response.ReasonPhrase);
				}
			}
		}
	}
}
