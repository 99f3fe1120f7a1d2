/*
 * Converts a 16-bit 44.1 kHz stereo PCM WAV, or an Ogg Vorbis or FLAC file that an external tool
 * first decodes to WAV, into a .pcm file. The .pcm file holds a "MSU1" tag, a 32-bit loop point
 * and then the raw sample bytes. Main parses the arguments, Transcode turns compressed inputs into
 * a temporary WAV beside the source, and Validate checks the header and leaves the reader at the
 * sample data for Main to copy. With -i, an intro file goes through the same steps first, is
 * written ahead of the main track, and sets the loop point.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace wav2msu
{
	class Program
	{
		/// <summary>
		/// Every usage branch fills inFile and outFile; when no output is named it is the input
		/// path with a .pcm extension, and loopPoint stays 0 unless -l or -i sets it.
		/// </summary>
		static void Main(string[] args)
		{
			string inFile = "";
			string outFile = "";
			int loopPoint = 0;
			byte[] introData = null;
			
			bool transcoded = false;
			bool introTranscoded = false;
					
			if(args.Length == 1)
			{
				inFile = args[0];

				string inPathNoExt = Path.Combine(Path.GetDirectoryName(inFile), Path.GetFileNameWithoutExtension(inFile));
				outFile = inPathNoExt + ".pcm";
			}
			else if(args.Length == 2)
			{
				inFile = args[0];
				outFile = args[1];
			}
			else if(args.Length == 3 && args[1] == "-l")
			{
				inFile = args[0];

				string inPathNoExt = Path.Combine(Path.GetDirectoryName(inFile), Path.GetFileNameWithoutExtension(inFile));
				outFile = inPathNoExt + ".pcm";

				try
				{
					if (args[2].StartsWith("0x"))
					{
						// Only a lowercase 0x prefix selects hex, so 0x1F40 gives 8000; any parse
						// failure, such as with 0X1F40, ends the run after the message.
						loopPoint = Int32.Parse(args[2].Substring(2), NumberStyles.HexNumber);
					}
					else
					{
						loopPoint = Int32.Parse(args[2]);
					}
				}
				catch (Exception)
				{
					Console.WriteLine("Loop point in bad format. Expected decimal or 0x-prefixed hex.");
					return;
				}
			}
			else if(args.Length == 3 && args[1] == "-i")
			{
				inFile = args[0];

				string inPathNoExt = Path.Combine(Path.GetDirectoryName(inFile), Path.GetFileNameWithoutExtension(inFile));
				outFile = inPathNoExt + ".pcm";

				string introFile = Transcode(args[2], ref introTranscoded);
				if (introFile == "")
				{
					return;
				}
				
				// Append the sample count in the pcm header.
				BinaryReader intro = new BinaryReader(File.Open(introFile, FileMode.Open));
				// The intro must pass the same format checks as the main file; on failure its
				// temporary WAV is removed before exiting.
				int introDataSize = Validate(intro);
				if (introDataSize == -1)
				{
					intro.Close();
					if (introTranscoded)
					{
						File.Delete(introFile);
					}
					return;
				}
				// Validate has left the reader at the first sample byte, so this reads exactly the
				// intro's data chunk.
				introData = intro.ReadBytes(introDataSize);
				loopPoint = introData.Length / 4; // Length is #16bit mono samples / 2; also # of 16bit stereo samples.
				intro.Close();
				if (introTranscoded)
				{
					File.Delete(introFile);
				}
			}
			else
			{ 
				Console.WriteLine("Usage: wav2msu infile.wav");
				Console.WriteLine("       wav2msu infile.wav outfile.pcm");
				Console.WriteLine("       wav2msu infile.wav -l looppoint");
				Console.WriteLine("       wav2msu infile.wav -l 0xlooppoint");
				Console.WriteLine("       wav2msu infile.wav -i intro.wav");
				return;
			}

			// Decoded files get a .wav path beside the input; an empty string means decoding could
			// not start or failed and has already been reported.
			inFile = Transcode(inFile, ref transcoded);
			if (inFile == "")
			{
				return;
			}

			// Only .ogg and .flac inputs are converted, so other inputs arrive here unchanged; the
			// comparison is case-sensitive, so .WAV is rejected.
			if (Path.GetExtension(inFile) != ".wav")
			{
				Console.WriteLine("Expected a .wav file.");
				return;
			}
			
			BinaryReader wav = new BinaryReader(File.Open(inFile, FileMode.Open));
			int dataSize = Validate(wav);
			if (dataSize == -1)
			{
				wav.Close();
				if (transcoded)
				{
					File.Delete(inFile);
				}
				return;
			}

			// The output is created or overwritten only after every input has validated, so a bad
			// input leaves no partial .pcm.
			BinaryWriter pcm = new BinaryWriter(File.Open(outFile, FileMode.Create));
			pcm.Write((UInt32)0x3155534D); // "MSU1"
			// The loop point is a count of stereo frames; after a 400000-byte intro it is 100000,
			// the first frame of the main track.
			pcm.Write((UInt32)loopPoint);

			byte[] rawSound = wav.ReadBytes(dataSize);
			if (introData != null)
			{
				pcm.Write(introData);
			}
			pcm.Write(rawSound);
			pcm.Close();
			wav.Close();

			if (transcoded)
			{
				File.Delete(inFile);
			}
		}

		/// <summary>
		/// Reads fields at fixed offsets of a 44-byte header: format fields from 20 to 35, then a
		/// chunk id at 36 and its length at 40. Returns that length with the stream at offset 44,
		/// or -1 after printing why; a file with another chunk before the sample data fails the id
		/// check.
		/// </summary>
		private static int Validate(BinaryReader wav)
		{
			UInt32 riff = wav.ReadUInt32();
			if(riff != 0x46464952)
			{
				Console.WriteLine("Incorrect header - file is presumably not in little-endian order.");
				return -1;
			}

			wav.BaseStream.Seek(20, SeekOrigin.Begin);
			UInt16 audioFormat = wav.ReadUInt16();
			UInt16 numChannels = wav.ReadUInt16();
			UInt32 sampleRate = wav.ReadUInt32();
			wav.BaseStream.Seek(34, SeekOrigin.Begin);
			UInt16 bitsPerSample = wav.ReadUInt16();

			if (audioFormat != 1)
			{
				Console.WriteLine("Sound is not in PCM format.");
				return -1;
			}

			if(numChannels != 2 || sampleRate != 44100 || bitsPerSample != 16)
			{
				Console.WriteLine("Sound is not 16 bits 44.1kHz stereo.");
				return -1;
			}

			UInt32 dataChunkId = wav.ReadUInt32();
			if (dataChunkId != 0x61746164)
			{
				Console.WriteLine("Sample data not where it was expected.");
				return -1;
			}

			int sampleDataLength = wav.ReadInt32();
			return sampleDataLength;
		}

		/// <summary>
		/// Returns the path to read, either the input itself or a .wav with the same directory and
		/// base name, or an empty string after printing an error.
		/// </summary>
		private static string Transcode(string inFile, ref bool transcoded)
		{
			// Both decoders set transcoded so the caller deletes the intermediate .wav; the decoder
			// executable must be in the working directory.
			if(inFile.EndsWith(".ogg"))
			{
				transcoded = true;
				if(!File.Exists("oggdec.exe"))
				{
					Console.WriteLine("File is in Ogg Vorbis format, but oggdec.exe is not available.");
					return "";
				}

				string inPathNoExt = Path.Combine(Path.GetDirectoryName(inFile), Path.GetFileNameWithoutExtension(inFile));
				string outFile = inPathNoExt + ".wav";
				Process ogg = new Process();
				ogg.StartInfo.FileName = "oggdec.exe";

				ogg.StartInfo.Arguments = "-m -b 2 \"" + inFile + "\""; 
				ogg.StartInfo.UseShellExecute = false;
				ogg.StartInfo.RedirectStandardInput = true;
				ogg.Start();
				// Waiting for exit ensures the decoded .wav is complete before Main opens it; a
				// nonzero exit code counts as failure.
				ogg.WaitForExit();
				if (ogg.ExitCode != 0)
				{
					Console.WriteLine("oggdec.exe could not decode the file.");
					return "";
				}

				return outFile;
			}
			else if(inFile.EndsWith(".flac"))
			{
				transcoded = true;
				if(!File.Exists("flac.exe"))
				{
					Console.WriteLine("File is in FLAC format, but flac.exe is not available.");
					return "";
				}

				string inPathNoExt = Path.Combine(Path.GetDirectoryName(inFile), Path.GetFileNameWithoutExtension(inFile));
				string outFile = inPathNoExt + ".wav";
				Process flac = new Process();
				flac.StartInfo.FileName = "flac.exe";

				flac.StartInfo.Arguments = "-d \"" + inFile + "\""; 
				flac.StartInfo.UseShellExecute = false;
				flac.StartInfo.RedirectStandardInput = true;
				flac.Start();
				flac.WaitForExit();
				if (flac.ExitCode != 0)
				{
					Console.WriteLine("flac.exe could not decode the file.");
					return "";
				}

				return outFile;
			}

			// Other extensions pass through, and the flag is cleared so the caller never deletes
			// the user's own file.
			transcoded = false;
			return inFile;
		}
	}
}
