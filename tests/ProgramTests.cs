/*
 * Tests the wav2msu command-line program end to end. Each test writes WAV files of seeded noise
 * into a fresh temporary directory and runs the built program through dotnet from a chosen working
 * directory. It then checks the written .pcm (the MSU1 mark, loop point and samples) or the start
 * of the console output, and which files are left behind. Ogg and FLAC inputs are made with
 * external encoders, then decoded by running from the stubs directory. xUnit makes a new instance
 * per test, so each test gets its own directory, which Dispose removes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace wav2msu.Tests
{
	// Runs the built program as its users do, in a working directory of its own, on WAV files
	// written here.
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// Resolved four levels up from the build output; the Ogg test shows a decode succeeds when
		/// the program runs from here and fails from the test directory.
		/// </summary>
		static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
		readonly string dir = Directory.CreateTempSubdirectory().FullName;

		public void Dispose() => Directory.Delete(dir, true);

		static string Start(string workDir, string file, params string[] args)
		{
			// Only stdout is redirected, so assertions never see stderr; reading it to the end
			// before WaitForExit keeps a full pipe from blocking the child.
			var start = new ProcessStartInfo(file) { WorkingDirectory = workDir, RedirectStandardOutput = true };
			foreach (string arg in args)
			{
				// ArgumentList passes each argument unquoted and intact, so paths with spaces need
				// no escaping.
				start.ArgumentList.Add(arg);
			}
			using Process process = Process.Start(start);
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return output;
		}

		/// <summary>
		/// The program's dll path goes first, so dotnet runs it with the caller's arguments after
		/// it.
		/// </summary>
		static string Run(string workDir, params string[] args) =>
			Start(workDir, "dotnet", args.Prepend(Path.Combine(AppContext.BaseDirectory, "wav2msu.dll")).ToArray());

		// Makes an .ogg or .flac input with Debian's oggenc or flac, then deletes the source WAV.
		void Encode(string tool, string output, string wav)
		{
			Start(dir, tool, "-o", output, wav);
			File.Delete(InDir(wav));
		}

		// Writes a canonical 16-bit stereo WAV of noise, 44.1 kHz by default; returns its data bytes in hex.
		string Wav(string name, int frames, int rate = 44100)
		{
			byte[] data = new byte[frames * 4];
			// Seeding with the frame count makes equal-length files hold equal noise; intro and
			// main lengths differ, so their data differ.
			new Random(frames).NextBytes(data);
			using BinaryWriter wav = new BinaryWriter(File.Create(InDir(name)));
			wav.Write("RIFF"u8);
			// The RIFF size is the data plus 36 header bytes after it, for example 436 for 100
			// frames.
			wav.Write(36 + data.Length);
			wav.Write("WAVEfmt "u8);
			wav.Write(16);
			wav.Write(0x00020001); // PCM, 2 channels
			wav.Write(rate);
			// The byte rate stays 176400 even for other rates, so the 22050 Hz file differs only
			// in its rate field.
			wav.Write(176400);
			wav.Write(0x00100004); // 4 bytes a frame, 16 bits
			wav.Write("data"u8);
			wav.Write(data.Length);
			wav.Write(data);
			return Convert.ToHexString(data);
		}

		// Checks the "MSU1" mark; returns the loop point and the samples in hex.
		(uint, string) Pcm(string name)
		{
			// The loop point is the little-endian uint at bytes 4 to 7; samples start at byte 8.
			byte[] pcm = File.ReadAllBytes(InDir(name));
			Assert.Equal("MSU1", System.Text.Encoding.ASCII.GetString(pcm, 0, 4));
			return (BitConverter.ToUInt32(pcm, 4), Convert.ToHexString(pcm, 8, pcm.Length - 8));
		}

		string[] Files() => Directory.GetFiles(dir).Select(Path.GetFileName).Order().ToArray();

		string InDir(string name) => Path.Combine(dir, name);

		[Fact]
		public void PlainConversionWritesPcmBesideInput()
		{
			string data = Wav("in.wav", 100);
			// An absolute input path with an unrelated working directory shows the output lands
			// beside the input.
			Run(AppContext.BaseDirectory, InDir("in.wav"));
			Assert.Equal((0u, data), Pcm("in.pcm"));
		}

		[Fact]
		public void NamedOutput()
		{
			string data = Wav("in.wav", 100);
			Run(dir, "in.wav", "out.pcm");
			Assert.Equal((0u, data), Pcm("out.pcm"));
		}

		[Fact]
		public void LoopPointDecimalHexAndBad()
		{
			string data = Wav("in.wav", 100);
			foreach (string loopPoint in new[] { "1234", "0x4D2" })
			{
				// 0x4D2 is 1234, so both forms must give the same loop point; the .pcm is deleted
				// so the next pass cannot read a stale file.
				Run(dir, "in.wav", "-l", loopPoint);
				Assert.Equal((1234u, data), Pcm("in.pcm"));
				File.Delete(InDir("in.pcm"));
			}
			Assert.StartsWith("Loop point in bad format.", Run(dir, "in.wav", "-l", "12z"));
			Assert.Equal(new[] { "in.wav" }, Files());
		}

		[Fact]
		public void IntroGoesFirstAndSetsLoopPoint()
		{
			string intro = Wav("intro.wav", 30);
			string main = Wav("main.wav", 100);
			Run(dir, "main.wav", "-i", "intro.wav");
			// The loop point 30 equals the intro's frame count, and the intro samples come first.
			Assert.Equal((30u, intro + main), Pcm("main.pcm"));
		}

		[Fact]
		public void OtherArgumentsPrintUsage()
		{
			Wav("in.wav", 10);
			Assert.StartsWith("Usage: wav2msu infile.wav", Run(dir, "in.wav", "-x", "1"));
			Assert.Equal(new[] { "in.wav" }, Files());
		}

		[Fact]
		public void InvalidInputIsRejected()
		{
			Wav("in.wav", 10);
			byte[] good = File.ReadAllBytes(InDir("in.wav"));
			byte[] Patched(int offset, byte[] patch)
			{
				byte[] bad = good.ToArray();
				patch.CopyTo(bad, offset);
				return bad;
			}
			// Offsets 20, 22, 24 and 34 are the format tag, channel count, sample rate and bit
			// depth of the canonical header.
			var cases = new (byte[] bad, string message)[]
			{
				(Patched(0, "RIFX"u8.ToArray()), "Incorrect header"),
				(Patched(20, new byte[] { 3 }), "Sound is not in PCM format."),
				(Patched(22, new byte[] { 1 }), "Sound is not 16 bits 44.1kHz stereo."),
				(Patched(34, new byte[] { 8 }), "Sound is not 16 bits 44.1kHz stereo."),
				(Patched(24, BitConverter.GetBytes(22050)), "Sound is not 16 bits 44.1kHz stereo."),
				// A LIST chunk between "fmt " and "data".
				(good[..36].Concat("LIST\u0004\0\0\0INFO"u8.ToArray()).Concat(good[36..]).ToArray(), "Sample data not where it was expected."),
			};
			foreach (var (bad, message) in cases)
			{
				File.WriteAllBytes(InDir("bad.wav"), bad);
				Assert.StartsWith(message, Run(dir, "bad.wav"));
			}
			// The data are still valid, so only the extension causes this rejection.
			File.Move(InDir("in.wav"), InDir("in.raw"));
			Assert.StartsWith("Expected a .wav file.", Run(dir, "in.raw"));
			Assert.Equal(new[] { "bad.wav", "in.raw" }, Files());
		}

		[Fact]
		public void OggInput()
		{
			Wav("song.wav", 44100);
			Encode("oggenc", "song.ogg", "song.wav");
			Assert.StartsWith("File is in Ogg Vorbis format, but oggdec.exe is not available.", Run(dir, InDir("song.ogg")));
			Assert.Equal(new[] { "song.ogg" }, Files());
			Run(Stubs, InDir("song.ogg"));
			(uint loopPoint, string samples) = Pcm("song.pcm");
			// Vorbis is lossy, so only the length is checked: 44100 frames of 4 bytes, with two
			// hex digits per byte.
			Assert.Equal((0u, 44100 * 4), (loopPoint, samples.Length / 2));
			Assert.Equal(new[] { "song.ogg", "song.pcm" }, Files());
			File.WriteAllText(InDir("bad.ogg"), "not Ogg Vorbis");
			Assert.StartsWith("oggdec.exe could not decode the file.", Run(Stubs, InDir("bad.ogg")));
		}

		[Fact]
		public void FlacInput()
		{
			string data = Wav("song.wav", 1000);
			Encode("flac", "song.flac", "song.wav");
			// FLAC is lossless, so the samples must match the source exactly.
			Run(Stubs, InDir("song.flac"), InDir("out.pcm"));
			Assert.Equal((0u, data), Pcm("out.pcm"));
			File.WriteAllText(InDir("bad.flac"), "not FLAC");
			Assert.StartsWith("flac.exe could not decode the file.", Run(Stubs, InDir("bad.flac")));
			Assert.Equal(new[] { "bad.flac", "out.pcm", "song.flac" }, Files());
		}

		[Fact]
		public void DecodedIntro()
		{
			Wav("intro.wav", 300);
			Encode("flac", "intro.flac", "intro.wav");
			string main = Wav("main.wav", 100);
			// A decoded file that fails validation, as the track and as the intro.
			Wav("slow.wav", 100, 22050);
			Encode("flac", "slow.flac", "slow.wav");
			Assert.StartsWith("Sound is not 16 bits 44.1kHz stereo.", Run(Stubs, InDir("slow.flac")));
			Assert.StartsWith("Sound is not 16 bits 44.1kHz stereo.", Run(Stubs, InDir("main.wav"), "-i", InDir("slow.flac")));
			Run(Stubs, InDir("main.wav"), "-i", InDir("intro.flac"));
			(uint loopPoint, string samples) = Pcm("main.pcm");
			Assert.Equal(300u, loopPoint);
			// Only the tail is compared against main; the 300-frame intro sets the loop point.
			Assert.EndsWith(main, samples);
			// A failed run leaves no .pcm, and decoding leaves no intermediate files here.
			Assert.Equal(new[] { "intro.flac", "main.pcm", "main.wav", "slow.flac" }, Files());
		}
	}
}
