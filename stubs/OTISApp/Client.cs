// Stand-in for the OTIS task-queue client library (OTISApp), which can't be had here. It keeps the
// queues in a folder ($OTIS_ROOT, else "otis" under the working directory) so a person can feed them
// and read the results by hand: a queue is a folder, a record a text file of Name=Value lines,
// waiting as *.new, taken as *.busy and finished as *.done. The resource's settings are read from
// resource.ini, its running values kept in resource.state, the service status in status.txt and
// the log in otis.log. A file named "control" in a queue's folder holds a status code that the
// next "Next" answers once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OTISApp
{
	/// <summary>
	/// Handles that name the service's status and its resource, apart from queue and record handles.
	/// </summary>
	public enum GID
	{
		GID_STATUS = 0x10000000,
		GID_RES = 0x20000000
	}

	public static class Utility
	{
		// The integer value of a string, 0 when it isn't a number.
		public static int IntVal(string value)
		{
			int result;
			return Int32.TryParse((value ?? "").Trim(), out result) ? result : 0;
		}
	}

	public class Client
	{
		const int ResourceNumber = 1;
		const int Settings = ResourceNumber + (int)GID.GID_RES;    // the service keeps the number offset
		const int Running = Settings + (int)GID.GID_RES;           // and writes at that handle plus GID_RES
		const int NoneWaiting = -1423;   // the status code "no data available for request"

		// One table for every client, as the board's threads and the worker share them.
		static readonly object Lock = new object();
		static readonly Dictionary<int, Entry> Handles = new Dictionary<int, Entry>();
		static int _lastHandle;

		string _root;

		// A queue has a folder and no symbols; a record, the resource and the status have a file.
		class Entry
		{
			public string Path;
			public Dictionary<string, string> Symbols;
		}

		public int OpenConnection(string server, string service, string group, string version, string user, string password)
		{
			lock (Lock)
			{
				_root = Environment.GetEnvironmentVariable("OTIS_ROOT");
				if (String.IsNullOrEmpty(_root))
					_root = Path.Combine(Directory.GetCurrentDirectory(), "otis");
				Directory.CreateDirectory(_root);

				Handles[Settings] = Load(Path.Combine(_root, "resource.ini"));
				Handles[Running] = Load(Path.Combine(_root, "resource.state"));
				Handles[(int)GID.GID_STATUS] = Load(Path.Combine(_root, "status.txt"));
				PutLog("Connection opened: " + service + " " + group + " " + version, 0);
				return 1;
			}
		}

		public void CloseConnection(int result)
		{
			PutLog("Connection closed: " + result, 0);
		}

		public int Open(string kind, string name, string options, ref int instance, ref string qName)
		{
			lock (Lock)
			{
				Entry queue = new Entry { Path = Path.Combine(_root, name) };
				Directory.CreateDirectory(queue.Path);
				instance = 1;
				qName = name;
				return Add(queue);
			}
		}

		// Ends a queue handle, or writes a record back and marks it finished; a second Close does nothing.
		public void Close(int handle, string options)
		{
			lock (Lock)
			{
				Entry entry;
				if (!Handles.TryGetValue(handle, out entry))
					return;
				Handles.Remove(handle);
				if (entry.Symbols != null)
					File.Move(entry.Path, Path.ChangeExtension(entry.Path, ".done"));
			}
		}

		public string GetProperty(int gid, string name)
		{
			return gid == (int)GID.GID_RES && name == "RscHandle" ? ResourceNumber.ToString() : "";
		}

		public string GetSymbol(int handle, string name, string missing = "")
		{
			lock (Lock)
			{
				Entry entry = Find(handle);
				if (entry.Symbols == null && name == "Next")
					return Next(entry);
				if (entry.Symbols == null && name == "Count")
					return Directory.GetFiles(entry.Path, "*.new").Length.ToString();
				if (handle == Running && name == "TimeStamp")
					return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

				// "%Name" asks for a list symbol, kept comma-separated.
				string value;
				if (entry.Symbols == null || !entry.Symbols.TryGetValue(name.TrimStart('%'), out value) || value == "")
					return missing;
				return value;
			}
		}

		// The status text goes beside the value as Name.Text.
		public void PutSymbol(int handle, string name, string value, string text = "")
		{
			lock (Lock)
			{
				Entry entry = Find(handle);
				entry.Symbols[name] = value;
				if (String.IsNullOrEmpty(text))
					entry.Symbols.Remove(name + ".Text");
				else
					entry.Symbols[name + ".Text"] = text;
				Save(entry);
			}
		}

		// Appends to a list symbol; a file added to Files is copied into the queue, as its sender
		// deletes it.
		public void AddSymbol(int handle, string name, string value, string text)
		{
			lock (Lock)
			{
				Entry entry = Find(handle);
				if (name == "Files" && File.Exists(value))
				{
					string copy = Path.ChangeExtension(entry.Path, null) + "-" + Path.GetFileName(value);
					File.Copy(value, copy, true);
					value = copy;
				}
				string list;
				entry.Symbols[name] = entry.Symbols.TryGetValue(name, out list) && list != "" ? list + "," + value : value;
				Save(entry);
			}
		}

		// Hands a record back with another action: it is filed, finished, in the folder of that
		// action, named by its key.
		public void Process(int handle, string name, string value, string options, string keyName)
		{
			lock (Lock)
			{
				Entry entry = Find(handle);
				entry.Symbols[name] = value;
				Save(entry);
				string folder = Path.Combine(_root, value);
				Directory.CreateDirectory(folder);
				string key = GetSymbol(handle, keyName);
				File.Move(entry.Path, Path.Combine(folder, key + "-" + Path.GetFileNameWithoutExtension(entry.Path) + ".done"));
				Handles.Remove(handle);
			}
		}

		public void PutLog(string text, int level)
		{
			lock (Lock)
				File.AppendAllText(Path.Combine(_root, "otis.log"), String.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}\n", DateTime.Now, level, text));
		}

		// A control code is answered once; an inbound queue (":RECV") makes a new record; a request
		// queue gives its oldest waiting record.
		string Next(Entry queue)
		{
			string control = Path.Combine(queue.Path, "control");
			if (File.Exists(control))
			{
				string code = File.ReadAllText(control).Trim();
				File.Delete(control);
				return code;
			}

			string file;
			if (queue.Path.EndsWith(":RECV"))
				file = Path.Combine(queue.Path, DateTime.Now.ToString("yyyyMMdd-HHmmss-") + (_lastHandle + 1) + ".new");
			else
			{
				file = Directory.GetFiles(queue.Path, "*.new").OrderBy(f => File.GetLastWriteTimeUtc(f)).ThenBy(f => f).FirstOrDefault();
				if (file == null)
					return NoneWaiting.ToString();
			}

			Entry record = Load(file);
			record.Path = Path.ChangeExtension(file, ".busy");
			Save(record);
			File.Delete(file);
			return Add(record).ToString();
		}

		static Entry Load(string file)
		{
			Entry entry = new Entry { Path = file, Symbols = new Dictionary<string, string>() };
			if (File.Exists(file))
			{
				foreach (string line in File.ReadAllLines(file))
				{
					int at = line.IndexOf('=');
					if (at > 0)
						entry.Symbols[line.Substring(0, at).Trim()] = line.Substring(at + 1);
				}
			}
			return entry;
		}

		static void Save(Entry entry)
		{
			File.WriteAllLines(entry.Path, entry.Symbols.Select(s => s.Key + "=" + s.Value));
		}

		static int Add(Entry entry)
		{
			Handles[++_lastHandle] = entry;
			return _lastHandle;
		}

		static Entry Find(int handle)
		{
			Entry entry;
			if (!Handles.TryGetValue(handle, out entry))
				throw new ArgumentException("No such OTIS handle: " + handle);
			return entry;
		}
	}
}
