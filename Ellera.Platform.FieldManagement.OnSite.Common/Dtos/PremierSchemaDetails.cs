using Light.GuardClauses;
using System;
using System.Collections.Generic;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Dtos;

/// <summary>
/// Represents details about a Premier schema.
/// </summary>
public class PremierSchemaDetails
{
    #region Fields

    /// <summary>
    /// A schema is matched against these prefixes in order; the first match decides Name.
    /// </summary>
    private readonly Dictionary<string, string> _prefixMapping = new()
    {
        { "field_mcid_", "MachineGuid" },
        { "field_ccid_", "CloudConnectorId" },
        { "field_fdid_", "FieldDeviceId" },
    };

    private string _schema = string.Empty;

    #endregion

    #region Properties

    /// <summary>
    /// Gets the ID associated with the schema.
    /// </summary>
    public Guid? Id { get; private set; }

    /// <summary>
    /// Gets the name of the schema.
    /// </summary>
    public string? Name { get; private set; }

    /// <summary>
    /// Gets or sets the schema.
    /// </summary>
    public string Schema
    {
        get => _schema;
        set
        {
            // Null or empty values throw before anything is stored, so Schema is never left empty
            // once set.
            value.MustNotBeNullOrEmpty();
            _schema = value;
            ParseSchema();
        }
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="PremierSchemaDetails"/> class.
    /// </summary>
    public PremierSchemaDetails()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PremierSchemaDetails"/> class.
    /// </summary>
    /// <param name="schema">The schema name.</param>
    public PremierSchemaDetails(string schema)
    {
        Schema = schema;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Parses the schema and sets the name and ID.
    /// </summary>
    private void ParseSchema()
    {
        // Both values are reset first, so reassigning Schema never keeps the values from an
        // earlier schema.
        Name = default;
        Id = default;

        foreach (var entry in _prefixMapping)
        {
            if (Schema.StartsWith(entry.Key, StringComparison.OrdinalIgnoreCase))
            {
                // Every occurrence of the prefix is removed, case-insensitively. For example,
                // "FIELD_FDID_" followed by a GUID leaves just the GUID text.
                var id = Schema.Replace(entry.Key, String.Empty, StringComparison.OrdinalIgnoreCase).Trim();
                Name = entry.Value;
                // Name is kept even if the remainder is not a GUID; in that case Id stays null.
                if (Guid.TryParse(id, out var guid))
                {
                    Id = guid;
                }

                return;
            }
        }
    }

    /// <summary>
    /// Returns a string that represents the current object.
    /// </summary>
    /// <returns>A string that represents the current object.</returns>
    public override string ToString()
    {
        // The "B" format writes Id in braces. When no prefix matched, only the raw schema is
        // shown.
        return !String.IsNullOrEmpty(Name) ? $"Name = \"{Name}\", Id = {Id:B}, Schema = \"{Schema}\"" : $"Schema = \"{Schema}\"";
    }

    #endregion
}
