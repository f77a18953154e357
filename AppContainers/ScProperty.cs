/*
 * Holds seven boolean flags for data binding. Each property setter writes its volatile field and
 * then raises PropertyChanged with the property's own name, so bound views re-read that value. The
 * event fires on every set, even when the value is unchanged, and it fires on whichever thread
 * made the set.
 */
using System.ComponentModel;

namespace AppContainers
{
    /// <summary>
    /// controll variable when binding.
    /// </summary>
    public class ScProperty :INotifyPropertyChanged
    {
        /// <summary>
        /// 監聽日誌
        /// </summary>
        private volatile bool  switchGif;

        /// <summary>
        /// 顯示啟動成功
        /// </summary>
        private volatile bool displaySuc;

        /// <summary>
        /// 顯示舊版選項
        /// </summary>
        private volatile bool bsServerExist;

        /// <summary>
        /// Like the other flags, this field is volatile, so a write from one thread is seen by
        /// reads on other threads rather than a cached value.
        /// </summary>
        private volatile bool watchingUsbNgDetail;

        private volatile bool findUpdateSuc;

        private volatile bool displayDownloadProgress;

        private volatile bool checkAdbNg;

        /// <summary>
        /// Subscribers, such as a binding engine, attach here. With none attached, setting a
        /// property only updates its field.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public bool SwitchGif
        {
            get
            {
                return this.switchGif;
            }
            set
            {
                this.switchGif = value;
                // The string must match the property name exactly, or listeners will not refresh
                // this flag. The same holds for every other setter.
                OnPropertyChanged(new PropertyChangedEventArgs("SwitchGif"));
            }
        }

        public bool DisplaySuc
        {
            get
            {
                return this.displaySuc;
            }
            set
            {
                this.displaySuc = value;
                OnPropertyChanged(new PropertyChangedEventArgs("DisplaySuc"));
            }
        }

        public bool BsServerExist
        {
            get
            {
                return this.bsServerExist;
            }
            set
            {
                this.bsServerExist = value;
                OnPropertyChanged(new PropertyChangedEventArgs("BsServerExist"));
            }
        }

        public bool WatchingUsbNgDetail
        {
            get
            {
                return this.watchingUsbNgDetail;
            }
            set
            {
                this.watchingUsbNgDetail = value;
                OnPropertyChanged(new PropertyChangedEventArgs("WatchingUsbNgDetail"));
            }
        }

        public bool FindUpdateSuc
        {
            get
            {
                return this.findUpdateSuc;
            }
            set
            {
                this.findUpdateSuc = value;
                OnPropertyChanged(new PropertyChangedEventArgs("FindUpdateSuc"));
            }
        }

        public bool DisplayDownloadProgress
        {
            get
            {
                return this.displayDownloadProgress;
            }
            set
            {
                this.displayDownloadProgress = value;
                OnPropertyChanged(new PropertyChangedEventArgs("DisplayDownloadProgress"));
            }
        }

        public bool CheckAdbNg
        {
            get
            {
                return this.checkAdbNg;
            }
            set
            {
                this.checkAdbNg = value;
                OnPropertyChanged(new PropertyChangedEventArgs("CheckAdbNg"));
            }
        }

        /// <summary>
        /// This method is public, so callers can also raise a notification themselves with any name
        /// they pass in.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Event that a screen refresh if display
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this,e);
            }
        }

        /// <summary>
        /// Each flag already defaults to false. These sets go through the properties, but no
        /// handler can be attached during construction, so the events raised here reach nobody.
        /// </summary>
        public ScProperty()
        {
            this.SwitchGif = false;
            this.DisplaySuc = false;
            this.BsServerExist = false;
            this.WatchingUsbNgDetail = false;
            this.FindUpdateSuc = false;
            this.DisplayDownloadProgress = false;
            this.CheckAdbNg = false;
        }
    }
}
