/*
 * Holds metadata and per-session temp-folder state for an animated GIF or video whose frames are
 * written out as PNGs, processed, and written to a second folder. FilePath should be set before
 * EnsureTempDirectories, because the folder name is derived from the full path, so reopening the
 * same file reuses the same folders. TryRestorePreviousSession then needs FrameCount and the
 * folder paths set, and compares file counts against FrameCount to mark stages as already done.
 * Static helpers classify files by extension, or by reading a WebP header. Dispose runs Cleanup,
 * which deletes the session folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Selmelia.Utilities
{
	public enum AnimatedMediaType { Gif, Video }

	public class AnimatedMediaInfo : IDisposable
	{
		public string FilePath { get; set; }

		public AnimatedMediaType MediaType { get; set; }

		public int FrameCount { get; set; }

		public double Fps { get; set; }

		public TimeSpan Duration { get; set; }

		public int Width { get; set; }

		public int Height { get; set; }

		public bool HasAudio { get; set; }

		public string ExtractedAudioPath { get; set; }

		public string TempFramesDirectory { get; set; }

		public string TempOutputFramesDirectory { get; set; }

		public int PreviewFrameIndex { get; set; }

		public List<int> FrameDelaysMs { get; set; }

		public string OriginalExtension { get; set; }

		public bool FramesExtracted { get; set; }

		public bool BackgroundRemovalComplete { get; set; }

		public string LastProcessedModel { get; set; }

		/// <summary>
		/// A single-frame file counts as not animated; FrameCount 0 also gives false.
		/// </summary>
		public bool IsAnimatedMedia => FrameCount > 1;

		public string MediaTypeName
		{
			get
			{
				if (MediaType != AnimatedMediaType.Gif)
				{
					return "Video";
				}
				return "Animated GIF";
			}
		}

		/// <summary>
		/// For example, 3903 seconds gives "1:05:03" and 90 seconds gives "1:30".
		/// </summary>
		public string DurationFormatted
		{
			get
			{
				if (Duration.TotalHours >= 1.0)
				{
					return Duration.ToString("h\\:mm\\:ss");
				}
				return Duration.ToString("m\\:ss");
			}
		}

		/// <summary>
		/// Returns null until the folders are set. Index 7 gives "frame_00007.png". Indices above
		/// 99999 produce longer names, which still match the "frame_*.png" pattern used when
		/// counting.
		/// </summary>
		public string GetFramePath(int frameIndex)
		{
			if (string.IsNullOrEmpty(TempFramesDirectory))
			{
				return null;
			}
			return Path.Combine(TempFramesDirectory, $"frame_{frameIndex:D5}.png");
		}

		public string GetOutputFramePath(int frameIndex)
		{
			if (string.IsNullOrEmpty(TempOutputFramesDirectory))
			{
				return null;
			}
			return Path.Combine(TempOutputFramesDirectory, $"frame_{frameIndex:D5}.png");
		}

		/// <summary>
		/// Folder paths are only derived when TempFramesDirectory is empty. Both folders sit under
		/// one session folder, which Cleanup deletes as a whole.
		/// </summary>
		public void EnsureTempDirectories()
		{
			if (string.IsNullOrEmpty(TempFramesDirectory))
			{
				string tempRoot = Path.Combine(Path.GetTempPath(), "QuickRemove_AnimatedMedia");
				string sessionId = ComputeFileSessionId(FilePath);
				TempFramesDirectory = Path.Combine(tempRoot, sessionId, "input_frames");
				TempOutputFramesDirectory = Path.Combine(tempRoot, sessionId, "output_frames");
			}
			if (!Directory.Exists(TempFramesDirectory))
			{
				Directory.CreateDirectory(TempFramesDirectory);
			}
			if (!Directory.Exists(TempOutputFramesDirectory))
			{
				Directory.CreateDirectory(TempOutputFramesDirectory);
			}
		}

		/// <summary>
		/// Only sets the flags to true and never clears them. Any file-system exception leaves both
		/// flags unchanged.
		/// </summary>
		public void TryRestorePreviousSession()
		{
			if (string.IsNullOrEmpty(TempFramesDirectory) || string.IsNullOrEmpty(TempOutputFramesDirectory))
			{
				return;
			}
			try
			{
				if (Directory.Exists(TempOutputFramesDirectory))
				{
					string[] files = Directory.GetFiles(TempOutputFramesDirectory, "frame_*.png");
					// The non-zero check keeps an empty output folder from counting as complete
					// when FrameCount is 0.
					if (files.Length != 0 && files.Length >= FrameCount)
					{
						BackgroundRemovalComplete = true;
					}
				}
				if (Directory.Exists(TempFramesDirectory))
				{
					string[] files2 = Directory.GetFiles(TempFramesDirectory, "frame_*.png");
					if (files2.Length >= FrameCount)
					{
						FramesExtracted = true;
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Six hash bytes become 12 lowercase hex characters. Lower-casing the full path makes
		/// paths that differ only in case share one session. With no path, a random 12-character id
		/// is used, so nothing can be restored later.
		/// </summary>
		private static string ComputeFileSessionId(string filePath)
		{
			if (string.IsNullOrEmpty(filePath))
			{
				return Guid.NewGuid().ToString("N").Substring(0, 12);
			}
			string normalizedPath = Path.GetFullPath(filePath).ToLowerInvariant();
			using SHA256 sha256 = SHA256.Create();
			byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(normalizedPath));
			return string.Concat(from b in hash.Take(6)
				select b.ToString("x2"));
		}

		/// <summary>
		/// Clears the completion flag and model name before deleting, so the state is reset even if
		/// a delete throws partway through.
		/// </summary>
		public void InvalidateOutputFrames()
		{
			BackgroundRemovalComplete = false;
			LastProcessedModel = null;
			try
			{
				if (!string.IsNullOrEmpty(TempOutputFramesDirectory) && Directory.Exists(TempOutputFramesDirectory))
				{
					string[] files = Directory.GetFiles(TempOutputFramesDirectory);
					foreach (string path in files)
					{
						File.Delete(path);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		public void Cleanup()
		{
			try
			{
				if (!string.IsNullOrEmpty(TempFramesDirectory))
				{
					// This is the parent of input_frames, that is, the session folder, so output
					// frames are removed with it.
					string directoryName = Path.GetDirectoryName(TempFramesDirectory);
					if (!string.IsNullOrEmpty(directoryName) && Directory.Exists(directoryName))
					{
						Directory.Delete(directoryName, recursive: true);
					}
				}
				if (!string.IsNullOrEmpty(ExtractedAudioPath) && File.Exists(ExtractedAudioPath))
				{
					File.Delete(ExtractedAudioPath);
				}
			}
			catch (Exception)
			{
			}
			// The flags are reset after the try block, so they are cleared even when deletion
			// fails.
			FramesExtracted = false;
			BackgroundRemovalComplete = false;
		}

		public static AnimatedMediaType? GetMediaType(string filePath)
		{
			if (string.IsNullOrEmpty(filePath))
			{
				return null;
			}
			// The comparison ignores case, so ".GIF" also maps to Gif. Any unlisted extension
			// gives null.
			return Path.GetExtension(filePath).ToLowerInvariant() switch
			{
				".gif" => AnimatedMediaType.Gif, 
				".mp4" => AnimatedMediaType.Video, 
				".mov" => AnimatedMediaType.Video, 
				".webm" => AnimatedMediaType.Video, 
				".apng" => AnimatedMediaType.Video, 
				_ => null, 
			};
		}

		public static bool IsAnimatedMediaExtension(string filePath)
		{
			return GetMediaType(filePath).HasValue;
		}

		public static bool IsVideoExtension(string filePath)
		{
			return GetMediaType(filePath) == AnimatedMediaType.Video;
		}

		public static bool IsGifExtension(string filePath)
		{
			AnimatedMediaType? mediaType = GetMediaType(filePath);
			if (mediaType.HasValue)
			{
				return mediaType.GetValueOrDefault() == AnimatedMediaType.Gif;
			}
			return false;
		}

		public static bool IsApngExtension(string filePath)
		{
			if (string.IsNullOrEmpty(filePath))
			{
				return false;
			}
			return Path.GetExtension(filePath).Equals(".apng", StringComparison.OrdinalIgnoreCase);
		}

		public static bool IsAvifExtension(string filePath)
		{
			if (string.IsNullOrEmpty(filePath))
			{
				return false;
			}
			return Path.GetExtension(filePath).Equals(".avif", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Returns true only when an "ANIM" chunk is found. Any read error, short file or signature
		/// mismatch gives false.
		/// </summary>
		public static bool IsAnimatedWebP(string filePath)
		{
			if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
			{
				return false;
			}
			try
			{
				using FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
				if (fileStream.Length < 12)
				{
					return false;
				}
				byte[] fourCc = new byte[4];
				fileStream.Read(fourCc, 0, 4);
				if (fourCc[0] != 82 || fourCc[1] != 73 || fourCc[2] != 70 || fourCc[3] != 70)
				{
					return false;
				}
				// Skips the 4-byte size field between the two signatures, so chunk parsing starts
				// at offset 12.
				fileStream.Seek(4L, SeekOrigin.Current);
				fileStream.Read(fourCc, 0, 4);
				if (fourCc[0] != 87 || fourCc[1] != 69 || fourCc[2] != 66 || fourCc[3] != 80)
				{
					return false;
				}
				byte[] chunkHeader = new byte[8];
				while (fileStream.Position + 8 <= fileStream.Length)
				{
					if (fileStream.Read(chunkHeader, 0, 8) < 8)
					{
						break;
					}
					string chunkId = Encoding.ASCII.GetString(chunkHeader, 0, 4);
					uint chunkSize = BitConverter.ToUInt32(chunkHeader, 4);
					if (chunkId == "ANIM")
					{
						return true;
					}
					// Chunk data is padded to an even length; for example, a size of 5 skips 6
					// bytes.
					long paddedChunkSize = chunkSize + (chunkSize % 2);
					// Stops when a declared size runs past the end of the file, rather than
					// seeking beyond it.
					if (fileStream.Position + paddedChunkSize > fileStream.Length)
					{
						break;
					}
					fileStream.Seek(paddedChunkSize, SeekOrigin.Current);
				}
			}
			catch (Exception)
			{
			}
			return false;
		}

		public void Dispose()
		{
			Cleanup();
		}
	}
}
