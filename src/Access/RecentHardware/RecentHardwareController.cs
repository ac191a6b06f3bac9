/*
 * Holds the recent hardware list in memory behind one lock and keeps the first file in step with
 * it. Initialize merges every existing file; each change through AddItems, UpdateItems,
 * RemoveItems or Deserialize then rewrites the first file whole. With watching enabled, an outside
 * edit of that file replaces the list and raises RecentHardwareChanged with the items added,
 * changed and removed, after the lock is released. Writes made by Change also trigger the watcher,
 * but then the file matches the list and no event follows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using torneTec.PlatformManagement.Service.Contracts;

namespace torneTec.PlatformManagement.Service.Access.RecentHardware
{
    /// <summary>
    /// Keeps the recent hardware list, keyed by the items' names, in its file and watches the file for changes from outside.
    /// </summary>
    public class RecentHardwareController
    {
        /// <summary>
        /// Reads and writes a List&lt;PlatformRegisterInfo&gt; under the root element
        /// RecentHardware; shared by all instances and files.
        /// </summary>
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(List<PlatformRegisterInfo>), new XmlRootAttribute("RecentHardware"));

        /// <summary>
        /// Guards items and the watcher; held for every read and write of the file.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// FileName takes entry 0, so writing or watching needs at least one entry.
        /// </summary>
        private string[] serializeFiles;
        /// <summary>
        /// Replaced rather than edited by Initialize, Deserialize and File_Changed; GetItems hands
        /// out copies.
        /// </summary>
        private List<PlatformRegisterInfo> items = new List<PlatformRegisterInfo>();
        private FileSystemWatcher watcher;

        public event EventHandler<RecentHardwareEventArgs> RecentHardwareChanged;

        /// <param name="serializeFiles">The files that are read; the first is written and watched.</param>
        public RecentHardwareController(HostConfigFactory hostConfigFactory, string[] serializeFiles)
        {
            // The factory is not kept.
            this.serializeFiles = serializeFiles;
        }

        public bool RecentHardwareWatchingEnabled
        {
            get
            {
                // False before the first EnableRecentHardwareWatching(true) and after watching is
                // turned off.
                return (null != this.watcher) && this.watcher.EnableRaisingEvents;
            }
        }

        private string FileName
        {
            get
            {
                return this.serializeFiles[0];
            }
        }

        /// <summary>
        /// Starts from an empty list and skips missing files; a file that cannot be parsed throws
        /// out of here with the list only partly filled. Nothing is written and no event is raised.
        /// </summary>
        public void Initialize()
        {
            lock (this.syncRoot)
            {
                this.items = new List<PlatformRegisterInfo>();
                foreach (string file in this.serializeFiles.Where(File.Exists))
                {
                    // With replace false, a name found in several files keeps the item from the
                    // earliest file: files [a, b] both holding X keep a's X.
                    Merge(this.items, Read(file), false);
                }
            }
        }

        public void AddItems(IEnumerable<PlatformRegisterInfo> registerInfos)
        {
            // Unknown names are appended, known ones replaced.
            Change(() => Merge(this.items, registerInfos, true));
        }

        public void UpdateItems(IEnumerable<PlatformRegisterInfo> registerInfos)
        {
            Change(() =>
            {
                foreach (PlatformRegisterInfo item in registerInfos)
                {
                    // Only names already held are replaced; unknown names are ignored, and the
                    // file is rewritten even when nothing matched.
                    int index = this.items.FindIndex(held => held.Name == item.Name);
                    if (index >= 0)
                    {
                        this.items[index] = item;
                    }
                }
            });
        }

        public void RemoveItems(IEnumerable<PlatformRegisterInfo> registerInfos)
        {
            // Matches by Name only; the other fields of the given items play no part.
            Change(() => this.items.RemoveAll(held => registerInfos.Any(item => item.Name == held.Name)));
        }

        public IEnumerable<PlatformRegisterInfo> GetItems(IEnumerable<string> platformTypeFilter, bool includePeripherals)
        {
            lock (this.syncRoot)
            {
                // A null or empty filter lets every platform type through; peripherals pass only
                // with includePeripherals set. E.g. filter ["a"] without peripherals keeps the
                // non-peripheral items of type "a".
                return this.items.Where(item => ((null == platformTypeFilter) || !platformTypeFilter.Any() || platformTypeFilter.Contains(item.PlatformType)) &&
                                                (includePeripherals || !item.IsPeripheral)).ToList();
            }
        }

        public void Serialze(TextWriter writer)
        {
            lock (this.syncRoot)
            {
                // Also called inside Change, which already holds the lock; Monitor locks are
                // reentrant, so this does not block.
                serializer.Serialize(writer, this.items);
            }
        }

        public void Deserialize(TextReader reader)
        {
            // Parsed outside the lock, so a malformed reader throws before the list or the file is
            // touched; the result then replaces the whole list and is written out.
            List<PlatformRegisterInfo> read = (List<PlatformRegisterInfo>)serializer.Deserialize(reader);
            Change(() => this.items = read);
        }

        /// <summary>
        /// Creating the directory lets the watcher start before the file exists; Created and
        /// Renamed report the file appearing, Changed its edits. Disabling keeps the watcher for
        /// reuse.
        /// </summary>
        public void EnableRecentHardwareWatching(bool enable)
        {
            lock (this.syncRoot)
            {
                if (enable && (null == this.watcher))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(this.FileName));
                    this.watcher = new FileSystemWatcher(Path.GetDirectoryName(this.FileName), Path.GetFileName(this.FileName));
                    this.watcher.Changed += File_Changed;
                    this.watcher.Created += File_Changed;
                    this.watcher.Renamed += File_Changed;
                }

                if (null != this.watcher)
                {
                    this.watcher.EnableRaisingEvents = enable;
                }
            }
        }

        private static List<PlatformRegisterInfo> Read(string file)
        {
            using (StreamReader reader = new StreamReader(file))
            {
                return (List<PlatformRegisterInfo>)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Adds the items to the list; an item whose name is held replaces the held one where replace is set.
        /// </summary>
        private static void Merge(List<PlatformRegisterInfo> list, IEnumerable<PlatformRegisterInfo> registerInfos, bool replace)
        {
            foreach (PlatformRegisterInfo item in registerInfos)
            {
                int index = list.FindIndex(held => held.Name == item.Name);
                if (index < 0)
                {
                    list.Add(item);
                }
                else if (replace)
                {
                    list[index] = item;
                }
            }
        }

        private static bool Same(PlatformRegisterInfo x, PlatformRegisterInfo y)
        {
            return (x.Name == y.Name) && (x.PlatformType == y.PlatformType) && (x.IsPeripheral == y.IsPeripheral);
        }

        /// <summary>
        /// Changes the items and writes them to the file.
        /// </summary>
        private void Change(Action change)
        {
            lock (this.syncRoot)
            {
                change();
                Directory.CreateDirectory(Path.GetDirectoryName(this.FileName));
                using (StreamWriter writer = new StreamWriter(this.FileName))
                {
                    Serialze(writer);
                }
            }
        }

        /// <summary>
        /// Runs on a watcher thread and compares the file to the list by name: new names are Added,
        /// held names with another type or peripheral flag are Changed, missing names Removed. E.g.
        /// held {A, B}, file {B now peripheral, C} gives Added C, Changed B, Removed A.
        /// </summary>
        private void File_Changed(object sender, FileSystemEventArgs e)
        {
            RecentHardwareEventArgs args = new RecentHardwareEventArgs();

            lock (this.syncRoot)
            {
                List<PlatformRegisterInfo> read;
                try
                {
                    read = Read(this.FileName);
                }
                catch (Exception)
                {
                    // The file is missing or still being written: its next change is read.
                    return;
                }

                args.Added = read.Where(item => !this.items.Any(held => held.Name == item.Name)).ToList();
                args.Changed = read.Where(item => this.items.Any(held => (held.Name == item.Name) && !Same(held, item))).ToList();
                args.Removed = this.items.Where(held => !read.Any(item => item.Name == held.Name)).ToList();
                this.items = read;
            }

            // Raised after the lock is released, and only when the file differs from the previous
            // list.
            if ((args.Added.Count + args.Changed.Count + args.Removed.Count > 0) && (null != this.RecentHardwareChanged))
            {
                this.RecentHardwareChanged(this, args);
            }
        }
    }
}
