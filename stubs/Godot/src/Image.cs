// Engine stand-in: Godot's Image (real pixels in the formats the client uses; writes PNG files and decodes none).
namespace Godot;

using System.Buffers.Binary;
using System.IO.Compression;

public partial class Image : Resource
{
	private byte[] _data = [];
	private int _width, _height;
	private Image.Format _format;

	public void Convert(Image.Format format)
	{
		// Only R8, RGB8, RGBA8 and RGBH are held. Godot also converts to its other formats; this
		// stub reports an error for them and leaves the image as it was.
		if (PixelSize(format) == 0) { GD.EngineError($"The engine stand-in keeps no image in format {format}."); return; }
		if (IsEmpty() || format == _format) return;
		var converted = new byte[_width * _height * PixelSize(format)];
		for (int i = 0; i < _width * _height; i++)
			Write(converted, format, i, Read(_data, _format, i));
		_data = converted;
		_format = format;
	}

	public static Image CreateEmpty(int width, int height, bool useMipmaps, Image.Format format)
	{
		var image = new Image();
		// useMipmaps is ignored here, so no mipmap chain is allocated. Godot makes room for the
		// whole chain when it is true.
		if (Valid(width, height, format)) image.Keep(width, height, format, new byte[width * height * PixelSize(format)]);
		return image;
	}

	public static Image CreateFromData(int width, int height, bool useMipmaps, Image.Format format, byte[] data)
	{
		var image = new Image();
		image.SetData(width, height, useMipmaps, format, data);
		return image;
	}

	// Nothing here is ever compressed.
	public Error Decompress() => Error.Ok;

	// Mipmaps are for a renderer; none draws here, so the pixels stay as they are.
	public Error GenerateMipmaps(bool renormalize = false)
	{
		if (!IsEmpty()) return Error.Ok;
		GD.EngineError("Cannot generate mipmaps with width or height equal to 0.");
		return Error.Unconfigured;
	}

	public byte[] GetData() => (byte[])_data.Clone();
	public Image.Format GetFormat() => _format;
	public int GetHeight() => _height;

	public Color GetPixel(int x, int y)
	{
		if (!InBounds(x, y)) return new Color { A = 1 };
		var (r, g, b, a) = Read(_data, _format, y * _width + x);
		return new Color { R = r, G = g, B = b, A = a };
	}

	public int GetWidth() => _width;
	public bool IsCompressed() => false;
	public bool IsEmpty() => _data.Length == 0;

	// No decoder stands behind this, so a file that is there fails as an unreadable one does in Godot.
	public static Image LoadFromFile(string path)
	{
		Error error;
		if (!File.Exists(ProjectSettings.GlobalizePath(path)))
		{
			GD.EngineError($"Error opening file '{path}'.");
			error = Error.FileNotFound;
		}
		else
		{
			GD.EngineError($"Can't read image file '{path}': the engine stand-in decodes no images.");
			error = Error.FileCantRead;
		}
		GD.EngineError($"Failed to load image. Error {(int)error}");
		return null;
	}

	// Lanczos and the other smooth filters are done as bilinear; 0 is nearest.
	public void Resize(int width, int height, Image.Interpolation interpolation = (Image.Interpolation)1)
	{
		if (IsEmpty()) { GD.EngineError("Cannot resize image before creating it, use set_data() first."); return; }
		if (width <= 0 || height <= 0) { GD.EngineError("Image width and height must be greater than 0."); return; }
		if (width == _width && height == _height) return;
		var resized = new byte[width * height * PixelSize(_format)];
		for (int y = 0; y < height; y++)
		for (int x = 0; x < width; x++)
		{
			// Pixel centres map onto pixel centres.
			float sx = Math.Clamp((x + 0.5f) * _width / width - 0.5f, 0, _width - 1);
			float sy = Math.Clamp((y + 0.5f) * _height / height - 0.5f, 0, _height - 1);
			Write(resized, _format, y * width + x, (int)interpolation == 0
				? Read(_data, _format, (int)(sy + 0.5f) * _width + (int)(sx + 0.5f))
				: Bilinear(sx, sy));
		}
		_data = resized;
		_width = width;
		_height = height;
	}

	public Error SavePng(string path)
	{
		if (IsEmpty()) { GD.EngineError("Can't convert image to PNG."); return Error.Failed; }
		try
		{
			File.WriteAllBytes(FileAccess.WritePath(path), Png());
			return Error.Ok;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			GD.EngineError($"Can't save PNG at path: '{path}'.");
			return FileAccess.OpenError(e);
		}
	}

	// Data with mipmaps carries the whole chain after the image itself; only the image is kept.
	public void SetData(int width, int height, bool useMipmaps, Image.Format format, byte[] data)
	{
		if (!Valid(width, height, format)) return;
		int size = width * height * PixelSize(format), expected = size;
		for (int w = width, h = height; useMipmaps && (w > 1 || h > 1);)
		{
			w = Math.Max(1, w / 2);
			h = Math.Max(1, h / 2);
			expected += w * h * PixelSize(format);
		}
		if (data.Length != expected)
		{
			GD.EngineError($"Expected Image data size of {width}x{height} ({format}) = {expected} bytes, got {data.Length} bytes instead.");
			return;
		}
		Keep(width, height, format, data.AsSpan(0, size).ToArray());
	}

	public void SetPixel(int x, int y, Color color)
	{
		if (InBounds(x, y)) Write(_data, _format, y * _width + x, (color.R, color.G, color.B, color.A));
	}

	/// <summary>A copy with its own pixels, as Godot's textures hand out.</summary>
	internal Image Copy() => new() { _data = (byte[])_data.Clone(), _width = _width, _height = _height, _format = _format };

	private void Keep(int width, int height, Image.Format format, byte[] data)
	{
		_width = width;
		_height = height;
		_format = format;
		_data = data;
	}

	private static bool Valid(int width, int height, Image.Format format)
	{
		if (width <= 0 || height <= 0)
			GD.EngineError($"The Image size specified ({width}x{height} pixels) must be greater than 0 pixels.");
		else if (PixelSize(format) == 0)
			GD.EngineError($"The engine stand-in keeps no image in format {format}.");
		else return true;
		return false;
	}

	private bool InBounds(int x, int y)
	{
		if (x >= 0 && x < _width && y >= 0 && y < _height) return true;
		GD.EngineError($"Index ({x}, {y}) is out of bounds (size = {_width}x{_height}).");
		return false;
	}

	private static int PixelSize(Image.Format format) => format switch
	{
		Format.R8 => 1,
		Format.Rgb8 => 3,
		Format.Rgba8 => 4,
		Format.Rgbh => 6,
		_ => 0,
	};

	// A pixel as red, green, blue and alpha from 0 to 1; a format without a channel reads 0 for a colour, 1 for alpha.
	private static (float R, float G, float B, float A) Read(byte[] data, Image.Format format, int pixel)
	{
		int at = pixel * PixelSize(format);
		return format switch
		{
			Format.R8 => (data[at] / 255f, 0, 0, 1),
			Format.Rgb8 => (data[at] / 255f, data[at + 1] / 255f, data[at + 2] / 255f, 1),
			Format.Rgba8 => (data[at] / 255f, data[at + 1] / 255f, data[at + 2] / 255f, data[at + 3] / 255f),
			_ => (ReadHalf(data, at), ReadHalf(data, at + 2), ReadHalf(data, at + 4), 1),
		};
	}

	private static void Write(byte[] data, Image.Format format, int pixel, (float R, float G, float B, float A) c)
	{
		int at = pixel * PixelSize(format);
		if (format == Format.Rgbh)
		{
			BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(at), BitConverter.HalfToUInt16Bits((Half)c.R));
			BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(at + 2), BitConverter.HalfToUInt16Bits((Half)c.G));
			BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(at + 4), BitConverter.HalfToUInt16Bits((Half)c.B));
			return;
		}
		data[at] = ToByte(c.R);
		if (format == Format.R8) return;
		data[at + 1] = ToByte(c.G);
		data[at + 2] = ToByte(c.B);
		if (format == Format.Rgba8) data[at + 3] = ToByte(c.A);
	}

	private static float ReadHalf(byte[] data, int at) => (float)BitConverter.UInt16BitsToHalf(BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at)));
	private static byte ToByte(float value) => (byte)Math.Clamp(MathF.Round(value * 255f), 0, 255);

	private (float R, float G, float B, float A) Bilinear(float x, float y)
	{
		int x0 = (int)x, y0 = (int)y, x1 = Math.Min(x0 + 1, _width - 1), y1 = Math.Min(y0 + 1, _height - 1);
		float fx = x - x0, fy = y - y0;
		var (a, b, c, d) = (Read(_data, _format, y0 * _width + x0), Read(_data, _format, y0 * _width + x1),
			Read(_data, _format, y1 * _width + x0), Read(_data, _format, y1 * _width + x1));
		float Mix(float p, float q, float r, float s) => (p * (1 - fx) + q * fx) * (1 - fy) + (r * (1 - fx) + s * fx) * fy;
		return (Mix(a.R, b.R, c.R, d.R), Mix(a.G, b.G, c.G, d.G), Mix(a.B, b.B, c.B, d.B), Mix(a.A, b.A, c.A, d.A));
	}

	// As Godot's PNG writer: RGBA8 keeps its alpha, every other format is written as 8-bit RGB.
	private byte[] Png()
	{
		bool alpha = _format == Format.Rgba8;
		int channels = alpha ? 4 : 3;
		var rows = new byte[_height * (1 + _width * channels)];
		for (int y = 0, at = 0; y < _height; y++)
		{
			rows[at++] = 0; // filter: none
			for (int x = 0; x < _width; x++)
			{
				var (r, g, b, a) = Read(_data, _format, y * _width + x);
				rows[at++] = ToByte(r);
				rows[at++] = ToByte(g);
				rows[at++] = ToByte(b);
				if (alpha) rows[at++] = ToByte(a);
			}
		}
		var compressed = new MemoryStream();
		using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal)) zlib.Write(rows);

		var header = new byte[13];
		BinaryPrimitives.WriteInt32BigEndian(header, _width);
		BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), _height);
		header[8] = 8; // bits per channel
		header[9] = (byte)(alpha ? 6 : 2); // colour type: RGBA or RGB
		var png = new MemoryStream();
		png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
		Chunk(png, "IHDR", header);
		Chunk(png, "IDAT", compressed.ToArray());
		Chunk(png, "IEND", []);
		return png.ToArray();
	}

	private static void Chunk(Stream png, string type, byte[] data)
	{
		Span<byte> word = stackalloc byte[4];
		BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
		png.Write(word);
		var typed = new byte[4 + data.Length];
		System.Text.Encoding.ASCII.GetBytes(type, typed);
		data.CopyTo(typed, 4);
		png.Write(typed);
		BinaryPrimitives.WriteUInt32BigEndian(word, Crc32(typed));
		png.Write(word);
	}

	private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
	{
		uint c = (uint)n;
		for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
		return c;
	}).ToArray();

	private static uint Crc32(byte[] bytes)
	{
		uint crc = 0xFFFFFFFFu;
		foreach (byte b in bytes) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
		return crc ^ 0xFFFFFFFFu;
	}

	public enum Format
	{
		R8 = 2,
		Rgb8 = 4,
		Rgba8 = 5,
		Rgbh = 14,
	}
	public enum Interpolation
	{
		Bilinear = 1,
		Lanczos = 4,
	}
}
