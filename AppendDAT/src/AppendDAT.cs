/*
 * Adds the lines of a given DAT file to the mcee_cs.dat file inside a Visual Studio install
 * folder, or removes that block again. Main runs ValidateArgs first, which fills the static fields
 * (mode flag, source path, version, target path) that DebugInfo and the append and remove methods
 * then read, so that order is required. The install folder comes from a registry value under
 * HKEY_LOCAL_MACHINE chosen by the version argument.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace AppendDAT
{
	internal sealed class AppendDAT
	{

		static readonly int ValidArgsNumber = 3;

		static readonly string Usage = "[install|remove] [Path to DAT File] [VSNET Version]";
		static readonly string VSRegBegin = "SOFTWARE\\Microsoft\\VisualStudio\\";
		static readonly string VSRegEnd = "\\Setup\\VS";
		static readonly string VSRegValue = "VS7CommonDir";
		
		static bool install = false;
		static bool remove = false;
		/// <summary>
		/// The registry value is joined to this with no separator, so it must end in a backslash
		/// for the path to resolve.
		/// </summary>
		static readonly string VSDATLoc = @"Packages\Debugger\mcee_cs.dat";

		static string _VSVersion;
		static string _DATPath;
		static string VSDATPath;


		private AppendDAT()
		{
		}

		static void ValidateArgs(string[] args)
		{
			if (args.Length != ValidArgsNumber)
			{
				Console.WriteLine("Invalid Arguments\nProper usage {0}",Usage);
				// Argument failures exit with code 0; a failed append or removal exits with 1.
				System.Environment.Exit(0);
			}

			if (args[0] == "install")
			{
				install = true;
			}
			else if (args[0] == "remove")
			{
				remove = true;
			}
			else
			{
				Console.WriteLine("Invalid Arguments\nProper usage {0}",Usage);
				System.Environment.Exit(0);
			}

			//Check to see if the DAT files to be installed exists
			_DATPath = args[1];
			
			if (!File.Exists(_DATPath))
			{
				Console.WriteLine("Install directory does not exist:{0}", _DATPath);
				System.Environment.Exit(0);
			}

			_VSVersion =  args[2];

			// GetVSLocation exits the process on failure, so VSDATPath is set whenever this method
			// returns; version "7.1" reads key SOFTWARE\Microsoft\VisualStudio\7.1\Setup\VS.
			VSDATPath = GetVSLocation(_VSVersion) + VSDATLoc;
		}

		static void DebugInfo()
		{
			try
			{
				if (install)
				{
					AppendToDATFile();
				}
				else if (remove)
				{
					RemoveFromDATFile();
				}
				else
				{
					Console.WriteLine("Invalid Arguments\nProper usage {0}",Usage);
					System.Environment.Exit(0);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				System.Environment.Exit(1);
			}
		}


		static void RemoveFromDATFile()
		{
			StreamReader myDATReader = null;
			StreamReader myVSDATReader = null;
			StringWriter myStringWriter = null;
			StreamWriter myVSDATWriter = null;
			
			try
			{
				myDATReader = new StreamReader(new FileStream(_DATPath, FileMode.Open, FileAccess.Read));
				myVSDATReader = new StreamReader(new FileStream(VSDATPath, FileMode.Open, FileAccess.Read));

				myStringWriter = new StringWriter();
			
				// Only the source file's first line is used here: it is the label that marks where
				// a block to drop begins.
				String myCsLabel = myDATReader.ReadLine();
				string ln;
				string wln;

				while (myVSDATReader.Peek()> -1)
				{
					ln =  myVSDATReader.ReadLine(); 

					// A line equal to the label starts a skip that also drops every following line
					// up to and including the next empty line; scanning then resumes, so every
					// such block is removed. Target lines "A", label, "x", "", "B" leave "A" and
					// "B".
					if (myCsLabel == ln)
					{
						while(myVSDATReader.Peek()>-1)
						{
							wln = myVSDATReader.ReadLine();
							
							if (wln == "")
								break;
						}
					}
					else
						myStringWriter.WriteLine(ln);

				}
				
				// Both readers are closed before the target is reopened for writing, since the
				// target is still open through myVSDATReader until then.
				myDATReader.Close();
				myVSDATReader.Close();

				//HANDLE READONLY ATTRIBUTE
				FileAttributes attribs = File.GetAttributes(VSDATPath);
				if ((attribs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				{
					File.SetAttributes(VSDATPath, attribs & ~FileAttributes.ReadOnly);
				}
			
				// A StreamWriter opened on a path overwrites the file, so the target ends up
				// holding only the filtered text.
				myVSDATWriter = new StreamWriter(VSDATPath);

				String sout = myStringWriter.ToString();

				myVSDATWriter.Write(sout);
				myVSDATWriter.Close();
			}
			catch (Exception e)
			{
				if (myStringWriter != null)
					myStringWriter.Close();
				if (myDATReader != null)
					myDATReader.Close();
				if (myVSDATReader != null)
					myVSDATReader.Close();
				if (myVSDATWriter != null)
					myVSDATWriter.Close();
				Console.WriteLine("Error remnoving lines from VS.NET msee_cs.dat file.");
				Console.WriteLine(e.Message);
				System.Environment.Exit(1);
			}
		}
		
		static void AppendToDATFile()
		{

			TextWriter myTextWriter = null;
			StreamReader myStreamReader = null;
			
			try
			{
				//HANDLE READONLY ATTRIBUTE
				FileAttributes attribs = File.GetAttributes(VSDATPath);
				if ((attribs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				{
					File.SetAttributes(VSDATPath, attribs & ~FileAttributes.ReadOnly);
				}

				myTextWriter = File.AppendText(VSDATPath);
				myStreamReader = new StreamReader(new FileStream(_DATPath, FileMode.Open, FileAccess.Read));
    
				// The trailing blank line written after the block is what RemoveFromDATFile stops
				// at; the leading one keeps the block's label line apart from earlier content.
				myTextWriter.WriteLine();
				while(myStreamReader.Peek()>-1) 
				{ 
					String Ln = myStreamReader.ReadLine();           //  Get a Line 
					myTextWriter.WriteLine(Ln);      //  Write it to file 
				}
				myTextWriter.WriteLine();

				
				myStreamReader.Close();
				myTextWriter.Close();
			}
			catch (Exception e)
			{
				if (myStreamReader != null)
					myStreamReader.Close();
				if (myTextWriter != null)
					myTextWriter.Close();
				Console.WriteLine("Error appending VS.NET msee_cs.dat file.");
				Console.WriteLine(e.Message);
				System.Environment.Exit(1);
			}
		}
		
		static string GetVSLocation(string version)
		{
			try
			{
				RegistryKey rk ;
				String KeyPath = VSRegBegin + version + VSRegEnd;
			
				rk = Registry.LocalMachine;
				rk = rk.OpenSubKey(KeyPath);

				// OpenSubKey returns null for a missing key, so the dereference throws and the
				// catch reports Visual Studio as not installed.
				string RegLoc = rk.GetValue(VSRegValue).ToString();

				return RegLoc;
			}
			catch (Exception e)
			{
				Console.WriteLine("Visual Studio {0} does not exist on this machine",version);
				Console.WriteLine(e.Message);
				System.Environment.Exit(0);
				// Not reached after Exit, but needed so every path returns a value.
				return null;
			}
		}


		[STAThread]
		static void Main(string[] args)
		{
			ValidateArgs(args);	
			DebugInfo();	
		}
	}
}
