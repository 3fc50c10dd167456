/*
 * One shared statistics object that the export updates and a view can bind to. Each setter stores
 * its value and raises PropertyChanged with its own property name. Reset zeroes the counters in
 * place.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RyExportLibrary.Models
{
    public sealed class RunStatistics : INotifyPropertyChanged
    {
        /// <summary>
        /// Created once and never replaced, so Reset works on this same object and existing
        /// PropertyChanged subscribers stay attached.
        /// </summary>
        public static RunStatistics CurrentInstance { get; } = new RunStatistics();

        private long _teams;
        private long _forums;
        private long _tasks;
        private long _taskCategories;
        private long _topics;
        private long _chats;
        private long _comments;
        private long _attachments;
        private long _attachmentBytes;
        private long _errors;
        private long _entities;
        private bool _exportRunning;
        /// <summary>
        /// Raised once per property set, including sets to an unchanged value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public long Teams
        {
            get { return _teams; }
            set
            {
                _teams = value;
                OnPropertyChanged(nameof(Teams));
            }
        }

        public long Forums
        {
            get { return _forums; }
            set
            {
                _forums = value;
                OnPropertyChanged(nameof(Forums));
            }
        }

        public long Tasks
        {
            get { return _tasks; }
            set
            {
                _tasks = value;
                OnPropertyChanged(nameof(Tasks));
            }
        }

        public long TaskCategories
        {
            get { return _taskCategories; }
            set
            {
                _taskCategories = value;
                OnPropertyChanged(nameof(TaskCategories));
            }
        }

        public long Topics
        {
            get { return _topics; }
            set
            {
                _topics = value;
                OnPropertyChanged(nameof(Topics));
            }
        }

        public long Chats
        {
            get { return _chats; }
            set
            {
                _chats = value;
                OnPropertyChanged(nameof(Chats));
            }
        }

        public long Comments
        {
            get { return _comments; }
            set
            {
                _comments = value;
                OnPropertyChanged(nameof(Comments));
            }
        }

        public long Attachments
        {
            get { return _attachments; }
            set
            {
                _attachments = value;
                OnPropertyChanged(nameof(Attachments));
            }
        }

        /// <summary>
        /// A long, so byte totals larger than the int range still fit.
        /// </summary>
        public long AttachmentBytes
        {
            get { return _attachmentBytes; }
            set
            {
                _attachmentBytes = value;
                OnPropertyChanged(nameof(AttachmentBytes));
            }
        }

        /// <summary>
        /// ErrorCounter writes here as well. Zeroing it here through Reset leaves
        /// ErrorCounter.Count unchanged.
        /// </summary>
        public long Errors
        {
            get { return _errors; }
            set
            {
                _errors = value;
                OnPropertyChanged(nameof(Errors));
            }
        }

        public long Entities
        {
            get { return _entities; }
            set
            {
                _entities = value;
                OnPropertyChanged(nameof(Entities));
            }
        }

        /// <summary>
        /// ZeroStats does not touch this flag, so Reset leaves the running state as it was.
        /// </summary>
        public bool ExportRunning
        {
            get { return _exportRunning; }
            set
            {
                _exportRunning = value;
                OnPropertyChanged(nameof(ExportRunning));
            }
        }

        /// <summary>
        /// The setters run here before anyone can subscribe, so these first notifications reach no
        /// listener.
        /// </summary>
        private RunStatistics()
        {
            ZeroStats();
            ExportRunning = false;
        }

        /// <summary>
        /// Resets the shared instance in place; listeners receive one notification for each of the
        /// eleven counters.
        /// </summary>
        public static void Reset() => CurrentInstance.ZeroStats();

        /// <summary>
        /// Each assignment goes through its setter, so every counter raises its own change event in
        /// this order.
        /// </summary>
        private void ZeroStats()
        {
            Teams = 0;
            Forums = 0;
            Tasks = 0;
            TaskCategories = 0;
            Topics = 0;
            Chats = 0;
            Comments = 0;
            Attachments = 0;
            AttachmentBytes = 0;
            Errors = 0;
            Entities = 0;
        }
    }
}
