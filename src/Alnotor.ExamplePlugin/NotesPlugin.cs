using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Alnotor.Warehouse.Main;
using Alnotor.Warehouse.Plugins;
using Alnotor.Warehouse.Plugins.APIExtender;

namespace Alnotor.ExamplePlugin
{
    /// <summary>
    /// Example plug-in: adds the group api/v1/Plugins/Notes, simple notes kept in Alnotor.ExamplePlugin.Notes.xml in
    /// the database folder. The runtime creates it from &lt;database folder&gt;/Plugins/*.dll when the database opens.
    /// </summary>
    public class NotesPlugin : IPlugin, IApiExtenderPlugin
    {
        private readonly IApiGroup[] groups = { new NotesGroup() };

        public IEnumerable<IApiGroup> ApiGroup
        {
            get { return groups; }
        }
    }

    public class Note
    {
        public string Id { get; set; }

        public string Text { get; set; }
    }

    /// <summary>
    /// The notes: read from the file on first use, written back after each change.
    /// </summary>
    public class NotesGroup : IApiGroup
    {
        private const string FileName = "Alnotor.ExamplePlugin.Notes.xml";
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(List<Note>));
        private readonly object sync = new object();
        private List<Note> notes;

        public string Id
        {
            get { return "Notes"; }
        }

        public IEnumerable<object> GetList()
        {
            lock (sync)
                return Notes.ToArray();
        }

        public string GetEntityIdFieldName()
        {
            return "Id";
        }

        public object Get(string id)
        {
            lock (sync)
                return Notes.FirstOrDefault(n => n.Id == id);
        }

        public object CreateNewEntity()
        {
            return new Note();
        }

        /// <summary>Adds the note; without an Id it gets the next number; a note with the same Id is replaced.</summary>
        public object Post(object entity)
        {
            var note = entity as Note;
            if (note == null)
                return null;
            lock (sync)
            {
                if (string.IsNullOrEmpty(note.Id))
                    note.Id = (Notes.Select(n => { int i; return int.TryParse(n.Id, out i) ? i : 0; }).DefaultIfEmpty(0).Max() + 1).ToString();
                Store(note);
            }
            return note;
        }

        /// <summary>Stores the note under id (added if there is none).</summary>
        public object Put(string id, object entity)
        {
            var note = entity as Note;
            if (note == null || string.IsNullOrEmpty(id))
                return null;
            note.Id = id;
            lock (sync)
                Store(note);
            return note;
        }

        public void Delete(string id)
        {
            lock (sync)
            {
                if (Notes.RemoveAll(n => n.Id == id) > 0)
                    Save();
            }
        }

        private void Store(Note note)
        {
            int index = Notes.FindIndex(n => n.Id == note.Id);
            if (index >= 0)
                Notes[index] = note;
            else
                Notes.Add(note);
            Save();
        }

        private List<Note> Notes
        {
            get
            {
                if (notes == null)
                {
                    string path = FilePath;
                    if (File.Exists(path))
                    {
                        using (var stream = File.OpenRead(path))
                            notes = (List<Note>)Serializer.Deserialize(stream);
                    }
                    else
                        notes = new List<Note>();
                }
                return notes;
            }
        }

        private void Save()
        {
            string path = FilePath;
            string temp = path + ".tmp";
            using (var stream = File.Create(temp))
                Serializer.Serialize(stream, notes);
            if (File.Exists(path))
                File.Delete(path);
            File.Move(temp, path);
        }

        /// <summary>
        /// The database folder is the parent of its licence folder: AppInstance.Folders names no root, and it is
        /// set only after the plug-ins are created, so it is read on use.
        /// </summary>
        private static string FilePath
        {
            get
            {
                if (AppInstance.Folders == null)
                    throw new InvalidOperationException("The database is not open.");
                return Path.Combine(Path.GetDirectoryName(AppInstance.Folders.LicenseFolder), FileName);
            }
        }
    }
}
