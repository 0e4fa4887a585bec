using System;

namespace FRMigrationUtility;

/// <summary>
/// Represents a face record with image data.
/// </summary>
/// <param name="DatabaseId">The database ID.</param>
/// <param name="PersonId">The person ID.</param>
/// <param name="TemplateImageGuid">The template image GUID.</param>
/// <param name="Data">The image data as byte array.</param>
public record FaceRecord(
    int DatabaseId,
    int PersonId,
    Guid TemplateImageGuid,
    byte[] Data);
