namespace Godot;

public partial class Image : Resource
{
	public void Convert(Image.Format format) => throw new System.NotImplementedException();
	public static Image CreateEmpty(int width, int height, bool useMipmaps, Image.Format format) => throw new System.NotImplementedException();
	public static Image CreateFromData(int width, int height, bool useMipmaps, Image.Format format, byte[] data) => throw new System.NotImplementedException();
	public Error Decompress() => throw new System.NotImplementedException();
	public Error GenerateMipmaps(bool renormalize = false) => throw new System.NotImplementedException();
	public byte[] GetData() => throw new System.NotImplementedException();
	public Image.Format GetFormat() => throw new System.NotImplementedException();
	public int GetHeight() => throw new System.NotImplementedException();
	public Color GetPixel(int x, int y) => throw new System.NotImplementedException();
	public int GetWidth() => throw new System.NotImplementedException();
	public bool IsCompressed() => throw new System.NotImplementedException();
	public bool IsEmpty() => throw new System.NotImplementedException();
	public static Image LoadFromFile(string path) => throw new System.NotImplementedException();
	public void Resize(int width, int height, Image.Interpolation interpolation = (Image.Interpolation)1) => throw new System.NotImplementedException();
	public Error SavePng(string path) => throw new System.NotImplementedException();
	public void SetData(int width, int height, bool useMipmaps, Image.Format format, byte[] data) => throw new System.NotImplementedException();
	public void SetPixel(int x, int y, Color color) => throw new System.NotImplementedException();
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
