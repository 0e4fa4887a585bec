/*
 * Reads one stored template image for a customer from SQL Server by its position in GUID order,
 * decodes it with System.Drawing and writes it to a file.
 */
namespace Alravik.VisualCasino.BL {
	using System;
	using System.Data.SqlClient;
	using System.IO;

	public class ExtractTemplateImage {

		// Saves the image at index (0-based, ORDER BY TemplateImageGUID).
		public static void SaveImageByIndex(string connectionString, int index, int CustomerId, string outputPath) {
			using (var conn = new SqlConnection(connectionString))
			using (var cmd = new SqlCommand(@"
		SELECT Image 
		FROM TemplateImages
		WHERE CreatedByCustomerID = @CustomerId
		ORDER BY TemplateImageGUID
		OFFSET @Index ROWS FETCH NEXT 1 ROWS ONLY;", conn)) {
				cmd.Parameters.Add("@Index", System.Data.SqlDbType.Int).Value = index;
				cmd.Parameters.Add("@CustomerId", System.Data.SqlDbType.Int).Value = CustomerId;
				conn.Open();
				var bytes = cmd.ExecuteScalar() as byte[]; // varbinary -> byte[]
				// An index past the last row returns no row, and a NULL Image column is not a byte
				// array, so both cases end in this exception.
				if (bytes == null || bytes.Length == 0) throw new InvalidOperationException("No image found at that index.");

				using (var ms = new MemoryStream(bytes, writable: false))
				using (var img = System.Drawing.Image.FromStream(ms, useEmbeddedColorManagement: true, validateImageData: true)) {
					img.Save(outputPath);
				}
			}
		}
	}
}
