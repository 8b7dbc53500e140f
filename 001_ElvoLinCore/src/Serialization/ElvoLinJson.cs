using System;
using System.IO;
using System.Text;
using System.Text.Json;
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Serialization;

/// <summary>
/// JSON serializer for editable ElvoLin projects.
/// </summary>
public static class ElvoLinJson
{
	private static readonly JsonSerializerOptions Options = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		WriteIndented = true,
		ReadCommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true,
		PropertyNameCaseInsensitive = true
	};

	public static ElvoLinProject Load(string json)
	{
		// The literal JSON "null" deserializes to null and gives an empty project. Malformed JSON
		// still throws JsonException.
		var project = JsonSerializer.Deserialize<ElvoLinProject>(json, Options) ?? new();
		UpgradeFormatInPlace(project);
		return project;
	}

	/// <summary>
	/// Non-throwing load for CLI tools: returns failure on malformed JSON instead of
	/// propagating <see cref="JsonException"/>.
	/// </summary>
	public static bool TryLoad(string json, out ElvoLinProject project, out string? error)
	{
		try
		{
			// Only JsonException is caught. Other exceptions, such as a null json argument, still
			// propagate.
			var loaded = JsonSerializer.Deserialize<ElvoLinProject>(json, Options) ?? new();
			UpgradeFormatInPlace(loaded);
			project = loaded;
			error = null;
			return true;
		}
		catch (JsonException ex)
		{
			project = new();
			error = ex.Message;
			return false;
		}
	}

	/// <summary>Normalizes legacy <c>formatVersion</c> in memory (same behavior as <see cref="Load"/>).</summary>
	private static void UpgradeFormatInPlace(ElvoLinProject project)
	{
		// Versions below 2, including a missing value, are raised to 2 and no other field is
		// touched.
		if (project.FormatVersion < 2)
		{
			project.FormatVersion = 2;
		}
	}

	/// <summary>
	/// Unlike TryLoad, this throws on malformed JSON and on I/O errors.
	/// </summary>
	public static ElvoLinProject LoadFile(string path) => Load(File.ReadAllText(path, Encoding.UTF8));

	public static string Save(ElvoLinProject project)
	{
		ArgumentNullException.ThrowIfNull(project);
		return JsonSerializer.Serialize(CreateCurrentFormatSnapshot(project), Options);
	}

	public static void SaveFile(string path, ElvoLinProject project)
	{
		var json = Save(project);
		File.WriteAllText(path, json, Encoding.UTF8);
	}

	/// <summary>
	/// Writes the in-memory project tagged with the current schema version without mutating
	/// <paramref name="project"/>.
	/// </summary>
	private static ElvoLinProject CreateCurrentFormatSnapshot(ElvoLinProject project)
	{
		// Current-format projects are serialized as they are, without copying.
		if (project.FormatVersion >= 2)
		{
			return project;
		}

		// A round trip through JSON makes a deep copy, so the caller's FormatVersion is never
		// changed by saving.
		var snapshot = JsonSerializer.Deserialize<ElvoLinProject>(
			JsonSerializer.Serialize(project, Options),
			Options) ?? new ElvoLinProject();
		snapshot.FormatVersion = 2;
		return snapshot;
	}
}
