using System;
using System.Collections.Generic;
using System.IO;

namespace VELTEVAN.Patch
{
	/// <summary>
	/// Locates shared DLLs in the folder that holds 32-bit system files: SysWOW64 on a 64-bit OS,
	/// System32 otherwise.
	/// </summary>
	internal class SystemFileLocator
	{
		private readonly List<string> iFilesFound    = new List<string>();
		private readonly List<string> iFilesNotFound = new List<string>();
		private readonly string       iDirectoryToSearch;

		/// <summary>
		/// Ctor - determines where on the system to locate the files,
		/// using the current system's 32 or 64 bit context to determine
		/// the current location for shared DLLs.
		/// </summary>
		public SystemFileLocator()
		{
			// The path is chosen by the OS bitness, not by this process's bitness, so a 64-bit
			// process on a 64-bit OS still searches SysWOW64.
			if( Environment.Is64BitOperatingSystem )
			{
				// the Windows folder is looked up, as Windows may be
				// installed on another drive or in another folder
				iDirectoryToSearch = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.Windows ), "SysWOW64" );
			}
			else
			{
				iDirectoryToSearch = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.Windows ), "System32" );
			}
		}

		/// <summary>
		/// Find all files passed, add to correct lists depending on results.
		/// </summary>
		/// <param name="aLocateFiles">Files to find</param>
		/// <returns>Count of number of files not found</returns>
		public int LocateFiles( in IEnumerable< string > aLocateFiles )
		{
			// Both lists are reset on each call, so FilesFound and FilesNotFound reflect only the
			// last set passed in.
			iFilesFound.Clear();
			iFilesNotFound.Clear();

			foreach( var file in aLocateFiles )
			{
				var searchFile = Path.Combine( iDirectoryToSearch, file );
				// we only check for exact match, as we manage the installation folder
				if( File.Exists( searchFile ) )
				{
					// Found entries hold the full path, while missing entries keep the name as
					// given, e.g. "FM20.DLL" versus "C:\Windows\SysWOW64\FM20.DLL".
					iFilesFound.Add( searchFile );
				}
				else
				{
					iFilesNotFound.Add( file );
				}
			}

			return iFilesNotFound.Count;
		}

		/// <summary>
		/// Find single file based on where we need to search.
		/// </summary>
		/// <param name="aFileName">Ref to file name. If search is
		/// successful and file is located, the full file path is
		/// updated in this ref.</param>
		/// <returns>True if located; false if not</returns>
		public bool LocateFile( ref string aFileName )
		{
			// If aFileName is already rooted, Path.Combine returns it unchanged and the search
			// folder is ignored.
			var searchFile = Path.Combine( iDirectoryToSearch, aFileName );
			var found      = File.Exists( searchFile );
			if( found )
			{
				// The ref is updated only on success; on failure the caller's name stays
				// unchanged.
				aFileName = searchFile;
			}

			return found;
		}

		/// <summary>
		/// All files found
		/// </summary>
		public IEnumerable< string > FilesFound
		{
			get { return iFilesFound; }
		}

		/// <summary>
		/// All files not found
		/// </summary>
		public IEnumerable< string > FilesNotFound
		{
			get { return iFilesNotFound; }
		}
	}
}
