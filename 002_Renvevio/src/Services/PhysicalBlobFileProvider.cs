/*
 * Stores uploaded files and their image thumbnails on disk under a per-connection folder next to
 * the working directory. The constructor resolves that folder once per connection key and caches
 * the provider statically. The write methods save files by entity id, and BuildThumbnailAsync
 * later derives the thumbnail path from a saved file's path. EnableThumbnail and
 * ThumbnailSizeThreshold let callers decide whether to request a thumbnail.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Services {
	public class PhysicalBlobFileProvider : IBlobFileProvider {
		private const int Kb = 1024;
		private const string FileDirectory = "file";
		private const string ThumbnailDirectory = "file_48_48";

		/// <summary>
		/// Unanchored, so "image/png; charset=x" also matches.
		/// </summary>
		private static readonly Regex _imageTypeRegex = new Regex("image/bmp|image/gif|image/jpeg|image/png");
		/// <summary>
		/// Keys compare case-insensitively, so keys that differ only by case share one folder
		/// provider.
		/// </summary>
		private static readonly ConcurrentDictionary<string, IFileProvider> providerCache =
			new ConcurrentDictionary<string, IFileProvider>(StringComparer.OrdinalIgnoreCase);

		private readonly IFileProvider _blobFileProvider;

		public PhysicalBlobFileProvider(ICurrentDbConnection connection) {
			// GetOrAdd may run the factory more than once under contention, and CreateDirectory
			// tolerates a folder that already exists.
			_blobFileProvider = providerCache.GetOrAdd(connection.InvariantKey, key => {
				var directory = Path.Combine(Directory.GetCurrentDirectory(), "..", "blob", key);
				if (!Directory.Exists(directory)) {
					Directory.CreateDirectory(directory);
				}
				return new PhysicalFileProvider(directory);
			});
		}
		/// <summary>
		/// 7 * 1024 = 7168.
		/// </summary>
		public int ThumbnailSizeThreshold => 7 * Kb;

		/// <summary>
		/// Runs after a one-second delay on a continuation. Any failure is only written to Debug
		/// output, so the returned task completes normally.
		/// </summary>
		public Task BuildThumbnailAsync(string path, int size) {
			void action() {
				try {
					// 目标图片路径
					var src = path;
					if (!File.Exists(src)) return;

					// 目标图片名称
					var srcName = Path.GetFileName(src);
					// 目标图片父目录名称
					var parent = Path.GetFileName(Path.GetDirectoryName(src));
					// 预制图片路径
					var dest = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(src))), ThumbnailDirectory, parent, srcName);
					// 预制图片父目录
					var destDir = Path.GetDirectoryName(dest);
					if (!Directory.Exists(destDir)) {
						Directory.CreateDirectory(destDir);
					}

					using var inStream = new FileStream(src, FileMode.Open, FileAccess.Read);
					using var image = Image.Load<Rgb24>(inStream);
					using var outStream = new FileStream(dest, FileMode.Create, FileAccess.Write);
					// The output format follows the extension carried over from the source name.
					var format = GetImageFormat(dest);
					// Resized to size by size pixels.
					image.Mutate(x => x.Resize(size, size));
					image.Save(outStream, format);
					outStream.Close();
				}
				catch (Exception ex) {
					Debug.WriteLine(ex);
				}
			}

			return Task.Delay(1000).ContinueWith(task => { action(); });
		}

		/// <summary>
		/// A null or empty content type gives false.
		/// </summary>
		public bool EnableThumbnail(string contentType) => contentType?.Length > 0 && _imageTypeRegex.IsMatch(contentType);

		public IFileInfo GetFileInfo(LargeFileEntity entity) {
			// Example: Id 42 and Name "photo.JPG" give "42.JPG" under file/<Path>/.
			var fileName = $"{entity.Id}{Path.GetExtension(entity.Name)}";
			var filePath = Path.Combine(FileDirectory, entity.Path, fileName);
			return _blobFileProvider.GetFileInfo(filePath);
		}

		public IFileInfo GetThumbnailFileInfo(LargeFileEntity entity) {
			var fileName = $"{entity.Id}{Path.GetExtension(entity.Name)}";
			var filePath = Path.Combine(ThumbnailDirectory, entity.Path, fileName);
			return _blobFileProvider.GetFileInfo(filePath);
		}

		/// <summary>
		/// FileMode.Create overwrites any existing file at that path. The parent folder is created
		/// first because the provider does not create it.
		/// </summary>
		public async Task<IFileInfo> WriteFileAsync(IFormFile formFile, LargeFileEntity entity) {
			var fileInfo = GetFileInfo(entity);
			var parent = Path.GetDirectoryName(fileInfo.PhysicalPath);
			if (!Directory.Exists(parent)) {
				Directory.CreateDirectory(parent);
			}

			using (var fs = new FileStream(fileInfo.PhysicalPath, FileMode.Create, FileAccess.Write)) {
				await formFile.CopyToAsync(fs);
				await fs.FlushAsync();
			}

			return fileInfo;
		}

		public async Task<IFileInfo> WriteFileAsync(byte[] file, LargeFileEntity entity) {
			var fileInfo = GetFileInfo(entity);
			var parent = Path.GetDirectoryName(fileInfo.PhysicalPath);
			if (!Directory.Exists(parent)) {
				Directory.CreateDirectory(parent);
			}

			using (var fs = new FileStream(fileInfo.PhysicalPath, FileMode.Create, FileAccess.Write)) {
				// Writes the whole array; a null array throws when its Length is read.
				await fs.WriteAsync(file, 0, file.Length);
				await fs.FlushAsync();
			}

			return fileInfo;
		}

		public async Task<IFileInfo> WriteFileAsync(Stream file, LargeFileEntity entity) {
			var fileInfo = GetFileInfo(entity);
			var parent = Path.GetDirectoryName(fileInfo.PhysicalPath);
			if (!Directory.Exists(parent)) {
				Directory.CreateDirectory(parent);
			}

			using (var fs = new FileStream(fileInfo.PhysicalPath, FileMode.Create, FileAccess.Write)) {
				// Copies from the stream's current position.
				await file.CopyToAsync(fs);
				await fs.FlushAsync();
			}

			return fileInfo;
		}

		private static IImageFormat GetImageFormat(string name) {
			IImageFormat format;
			if (name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) {
				format = PngFormat.Instance;
			}
			else if (name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
					 name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)) {
				format = JpegFormat.Instance;
			}
			else if (name.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase)) {
				format = BmpFormat.Instance;
			}
			else if (name.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)) {
				format = GifFormat.Instance;
			}
			else {
				// Unknown extensions fall back to PNG.
				format = PngFormat.Instance;
			}
			return format;
		}
	}
}
