using System.Text.Encodings.Web;
using System.Text.Json;

namespace DalteRix.Core;

/// <summary>Чтение и запись настроек в файлы JSON.</summary>
public static class JsonStore
{
	internal static readonly JsonSerializerOptions Options = new()
	{
		WriteIndented = true,
		// кириллица пишется как есть, без экранирования в \uXXXX.
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
	};

	public static T Load<T>(string path) where T : new()
	{
		try
		{
			if (File.Exists(path))
			{
				T loaded = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
				if (loaded != null)
					return loaded;
			}
		}
		catch (Exception ex)
		{
			Log.Error("Чтение " + path, ex);
			// The broken file is kept as ".bad", replacing any earlier copy, and defaults are
			// returned.
			try { File.Copy(path, path + ".bad", true); } catch { }
		}
		return new T();
	}

	/// <summary>Читает файл или возвращает пустое значение — когда требуется отличить «файла нет» от «файл есть и он пуст».</summary>
	public static T? TryLoad<T>(string path) where T : class
	{
		try
		{
			if (File.Exists(path))
				return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
		}
		catch (Exception ex)
		{
			Log.Error("Чтение " + path, ex);
		}
		return null;
	}

	public static void Save<T>(string path, T value)
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			string tmp = path + ".tmp";
			// Writing to ".tmp" and then moving it over the target leaves the old file whole if
			// the write fails.
			File.WriteAllText(tmp, JsonSerializer.Serialize(value, Options));
			File.Move(tmp, path, true);
		}
		catch (Exception ex)
		{
			Log.Error("Запись " + path, ex);
		}
	}

	/// <summary>
	/// Deep copy through JSON: only what the serializer writes survives.
	/// </summary>
	public static T Clone<T>(T value) where T : new() =>
		JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Options), Options) ?? new T();
}
