/*
 * Describes a downloadable device image from the manifest and exposes its download state, progress
 * and size as bindable properties. The Download object is built lazily on first access. That step
 * creates the target folder under the image library, builds the URL from the manifest base URL and
 * Zipname, and routes progress reports into DownloadProgress. Progress and size are stored as the
 * values Download reports divided by 1024².
 */
using Newtonsoft.Json;
using System.ComponentModel;
using System.Linq;
using System;
using System.IO;
using System.Threading;

namespace Xamarin.AndroidPlayer
{

    public class DownloadableImage : XAPSystemIO.DeviceTemplateJSON, System.ComponentModel.INotifyPropertyChanged
    {

        /// <summary>
        /// First access runs the factory set up in the constructor, so reading this property
        /// creates a directory on disk.
        /// </summary>
        public Download Download
        {
            get
            {
                return download.Value;
            }
        }
        public Lazy<Download> download;
        public DownloadableImage()
        {

            // PublicationOnly lets several threads run this factory at once and keeps the first
            // result; the extra runs still create the directory, set DownloadSize and construct a
            // Download.
            download = new Lazy<Download>(
                () =>
                {
                    // The folder is named by MD5, so each image gets its own directory and the zip
                    // is saved inside it.
                    Directory.CreateDirectory(Path.Combine(XAPSystemIO.ImageLibrary, MD5));
                    Download d = new Download(XAPSystemIO.Manifest.BaseUrl + String.Join("/", "device-packages", Zipname),
                                                   Path.Combine(XAPSystemIO.ImageLibrary, MD5, Zipname)
                    );
                    // Divides by 1,048,576, so a reported value of 5,242,880 becomes 5.0.
                    d.ProgressChanged += (progress) => DownloadProgress = progress / (Math.Pow(1024, 2));
                    // Read once here, when the Download is created; it is not updated from the
                    // Download afterwards.
                    DownloadSize = d.DownloadSize / (Math.Pow(1024, 2));
                    return d;
                },
                LazyThreadSafetyMode.PublicationOnly
            );
        }

        public XAPSystemIO.DeviceClassJSON DeviceClass
        {
            get
            {
                // Looked up again on every read; First throws InvalidOperationException when no
                // class in the manifest has a Name equal to Class.
                return XAPSystemIO.Manifest.DeviceClasses.First(
                    x => x.Name == this.Class);
            }
        }

        DownloadState downloadState;

        double _downloadProgress;

        double downloadSize;

        [JsonIgnoreAttribute]
        public DownloadState DownloadState
        {
            get
            {
                return downloadState;
            }
            set
            {
                downloadState = value;
                NotifyPropertyChanged("DownloadState");
            }

        }

        /// <summary>
        /// Every set raises PropertyChanged, and the handler hooked up in the constructor sets this
        /// on each progress report, so bindings update per report.
        /// </summary>
        [JsonIgnoreAttribute]
        public double DownloadProgress
        {
            get
            {
                return _downloadProgress;
            }
            set
            {
                _downloadProgress = value;
                NotifyPropertyChanged("DownloadProgress");
            }
        }

        [JsonIgnoreAttribute]
        public double DownloadSize
        {
            get
            {
                return downloadSize;
            }
            set
            {
                downloadSize = value;
                NotifyPropertyChanged("DownloadSize");
            }
        }


        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        void NotifyPropertyChanged(String propertyName)
        {

            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

}
