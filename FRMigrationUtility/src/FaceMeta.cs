using System;

namespace FRMigrationUtility;

/// <summary>
/// Represents a face metadata record from the database.
/// </summary>
/// <param name="DatabaseId">The database ID.</param>
/// <param name="PersonId">The person ID.</param>
/// <param name="TemplateImageGuid">The template image GUID.</param>
public record FaceMeta(
    int DatabaseId,
    int PersonId,
    Guid TemplateImageGuid);
