/*
 * Root of the server tree: a caption that raises PropertyChanged when it is set, and a plain,
 * non-observable list of instance nodes. The window fills that list before it shows the root, and
 * builds a fresh root for each refresh instead of editing the list.
 */
using System.Collections.Generic;

namespace Alnotor.MobileSMARTS.ServerAdmin.ServerTree
{
    public class MainServerTreeNode : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        string _displayString = "";
        public string DisplayString
        {
            get { return _displayString; }
            set 
            {
                _displayString = value;
                OnPropertyChanged("DisplayString");
            }
        }
        List<ServerAppTreeNode> _servers = new List<ServerAppTreeNode>(); 
        public List<ServerAppTreeNode> Servers { get { return _servers; } }
    }
}
