// Stand-in for Sage 50's Data Objects (SDO) COM engine, which can't be had here: only the members that
// SageInterface calls. A company is a folder; a record is a line in the file named after its type.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Sage50
{
    [ProgId("SDOEngine.32")]
    public class SDOEngine
    {
        public SDOError LastError = new SDOError();
        public Workspaces Workspaces;

        public SDOEngine()
        {
            Workspaces = new Workspaces { Engine = this };
        }
    }

    public class SDOError
    {
        public string Text;
    }

    public class Workspaces
    {
        public SDOEngine Engine;

        public Workspace Add(string name)
        {
            return new Workspace { Engine = Engine };
        }
    }

    public class Workspace
    {
        public SDOEngine Engine;
        private string _Location;

        /// <summary>
        /// This stub ignores username and password and only checks that the folder exists, whereas
        /// the real SDO Connect also rejects an invalid logon.
        /// </summary>
        public bool Connect(string location, string username, string password, string name)
        {
            _Location = location;
            if (Directory.Exists(location))
            {
                return true;
            }
            Engine.LastError.Text = "No company data in " + location;
            return false;
        }

        public Record CreateObject(string type)
        {
            return new Record { FileName = Path.Combine(_Location, type) };
        }

        public void Disconnect()
        {
        }
    }

    public class Record
    {
        public string FileName;
        public Fields Fields;

        public void AddNew()
        {
            Fields = new Fields();
        }

        public bool Update()
        {
            File.AppendAllText(FileName, string.Join(", ", Fields.Select(f => f.Key + "=" + f.Value.Value)) + "\n");
            return true;
        }
    }

    public class Fields : Dictionary<string, Field>
    {
        public Field Item(string name)
        {
            if (!ContainsKey(name))
            {
                this[name] = new Field();
            }
            return this[name];
        }
    }

    public class Field
    {
        public object Value;
    }
}
