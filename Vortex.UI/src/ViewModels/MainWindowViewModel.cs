/*
 * Drives a single WPF Frame between a Welcome page and six data pages. It caches one page instance
 * per view and gives each page a data view model looked up by name, or this object when none
 * exists. The SQLite handler is opened lazily from MFTPlusDB.db in the application directory by
 * the first data navigation, which registers the MFT, USN and Logfile view models, while I30,
 * ObjectId and Anomaly view models are created on their first navigation. StartAllTraces runs a
 * full analysis, releasing the handler beforehand and reopening it afterwards through RefreshData.
 * SetFrame must be called first, since until then every navigation returns without effect.
 */
using Vortex.UI.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Controls;
using VortexMFT;
using VortexMFT.SQLite;
using VortexMFT.Models;

namespace Vortex.UI.ViewModels
{
    /// <summary>
    /// ViewModel for the main application window with navigation and framework management.
    /// </summary>
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as "Welcome" and always holds one of the names that the switches in RefreshData
        /// and ReloadCurrentView match on.
        /// </summary>
        private string _currentViewName = "Welcome";
        /// <summary>
        /// Null until SetFrame is called; every navigation method and ClearBackStack return early
        /// while it is null.
        /// </summary>
        private Frame? _mainFrame;
        /// <summary>
        /// Registered data view models, looked up by Name; emptied whenever the database is
        /// reopened or released, so stale view models bound to an old handler are dropped.
        /// </summary>
        private readonly List<FrameworkViewModel> _frameworkViewModels;
        private bool _isDataLoaded;
        private bool _isQuerying;
        /// <summary>
        /// Null until InitializeDatabaseAsync opens the database file, and set back to null before
        /// an analysis run and by RefreshCurrentView; each data navigation tests it to decide
        /// whether to open the database.
        /// </summary>
        private SQLiteHandler _sqliteHandler;
        /// <summary>
        /// Cached pages, each built on first navigation and then reused; setting one to null makes
        /// the next navigation build a new page instance.
        /// </summary>
        private WelcomeView _welcomeView;
        private MFTView _mftView;
        private USNView _usnView;
        private LogfileView _logfileView;
        private ObjIDView _objIdView;
        private I30View _i30View;
        private AnomalyView _anomalyView;

        /// <summary>
        /// Opens the database only when the file exists; otherwise it returns with no handler and
        /// no view models, and the data pages then bind to this object instead.
        /// </summary>
        private async Task InitializeDatabaseAsync()
        {
            try
            {
                this.IsQuerying = true;
                var dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MFTPlusDB.db");
                if (File.Exists(dbPath))
                {
                    // The handler is constructed and initialized on a worker thread and assigned
                    // only after Initialize returns, so a failure leaves the field as it was and
                    // the exception reaches the catch below as ErrorMessage.
                    await Task.Run(() => 
                    {
                        var handler = new SQLiteHandler(dbPath);
                        handler.Initialize(false);
                        _sqliteHandler = handler;
                    });

                    // Set before registration; the SqliteDataViewModel and UsnViewModel
                    // constructors each start loading their first page, so registering these three
                    // also starts three queries.
                    IsDataLoaded = true;

                    // Register MFT SQLite ViewModel
                    var mftViewModel = new SqliteDataViewModel<MFTEntry>("MFT",
                        _sqliteHandler.BuildMftOrderByClause,
                        _sqliteHandler.GetMftCount,
                        _sqliteHandler.GetMftEntries,
                        _sqliteHandler.GetFilteredMftCount,
                        _sqliteHandler.GetFilteredMftEntries);
                    RegisterFrameworkViewModel(mftViewModel);

                    // Register USN ViewModel explicitly to use Action Filters
                    var usnViewModel = new UsnViewModel(_sqliteHandler);
                    RegisterFrameworkViewModel(usnViewModel);

                    // Register Logfile SQLite ViewModel
                    var logfileViewModel = new SqliteDataViewModel<LogfileEntry>("Logfile",
                        _sqliteHandler.BuildLogfileOrderByClause,
                        _sqliteHandler.GetLogfileCount,
                        _sqliteHandler.GetLogfileEntries,
                        _sqliteHandler.GetFilteredLogfileCount,
                        _sqliteHandler.GetFilteredLogfileEntries);
                    RegisterFrameworkViewModel(logfileViewModel);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                // Reset on success, on failure and when the file is missing, so the busy flag set
                // on entry does not outlive the call.
                this.IsQuerying = false;
            }
        }

        /// <summary>
        /// Callers cannot await this; the re-navigation in the switch runs only after the database
        /// has been reopened.
        /// </summary>
        public async void RefreshData()
        {
            // Clear views and view models to force re-instantiation
            _mftView = null;
            _usnView = null;
            _logfileView = null;
            _i30View = null;
            _objIdView = null;
            _anomalyView = null;
            // Without this, GetFrameworkViewModel would keep returning the first registered view
            // model of each name, which is bound to the old handler.
            ClearFrameworkViewModels();

            // Awaited so the navigation below finds the newly registered view models.
            await InitializeDatabaseAsync();

            // Re-navigate to current view to pick up new data context
            switch (this.CurrentViewName)
            {
                // There is no Welcome case, so when Welcome is current its cached page is kept and
                // nothing is navigated.
                case "MFT": NavigateToMFT(); break;
                case "Journal": NavigateToJournal(); break;
                case "Logfile": NavigateToLogfile(); break;
                case "I30": NavigateToI30(); break;
                case "ObjectId": NavigateToObjectId(); break;
                case "Anomaly": NavigateToAnomaly(); break;
            }
        }

        /// <summary>
        /// Name of the currently displayed view.
        /// </summary>
        public string CurrentViewName
        {
            get => _currentViewName;
            private set
            {
                if (_currentViewName != value)
                {
                    _currentViewName = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsDataLoaded
        {
            get => _isDataLoaded;
            set
            {
                if (_isDataLoaded != value)
                {
                    _isDataLoaded = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsQuerying
        {
            get => _isQuerying;
            set
            {
                if (_isQuerying != value)
                {
                    _isQuerying = value;
                    OnPropertyChanged();
                }
            }
        }

        public MainWindowViewModel()
        {
            _frameworkViewModels = new List<FrameworkViewModel>();
        }

        /// <summary>
        /// Gets the collection of registered framework view models.
        /// </summary>
        public IReadOnlyList<FrameworkViewModel> FrameworkViewModels => _frameworkViewModels.AsReadOnly();

        /// <summary>
        /// Registers a framework view model for data grid display and querying.
        /// </summary>
        public void RegisterFrameworkViewModel(FrameworkViewModel viewModel)
        {
            // Null and an instance already in the list are ignored; two distinct instances with
            // the same Name are both kept, and lookups then return the earlier one.
            if (viewModel != null && !_frameworkViewModels.Contains(viewModel))
            {
                _frameworkViewModels.Add(viewModel);
            }
        }

        /// <summary>
        /// Gets a framework view model by name.
        /// </summary>
        public FrameworkViewModel? GetFrameworkViewModel(string name)
        {
            // Returns null when no view model has exactly this name; the comparison is ordinal and
            // case-sensitive.
            return _frameworkViewModels.FirstOrDefault(vm => vm.Name == name);
        }

        /// <summary>
        /// Clears all registered framework view models.
        /// </summary>
        public void ClearFrameworkViewModels()
        {
            _frameworkViewModels.Clear();
        }

        /// <summary>
        /// Sets the main frame reference for navigation.
        /// </summary>
        public void SetFrame(Frame frame)
        {
            _mainFrame = frame;
            // Shows the Welcome page at once, so the frame does not start empty.
            NavigateToWelcome();
        }

        /// <summary>
        /// Navigates to the Welcome view.
        /// </summary>
        public void NavigateToWelcome()
        {
            if (_mainFrame == null) return;

            // The Welcome page binds to this object and is built once, then reused until
            // ReloadCurrentView clears it.
            _welcomeView ??= new WelcomeView { DataContext = this };
            _mainFrame.Navigate(_welcomeView);
            // Clearing after each navigation keeps the frame's journal from growing as the user
            // switches between pages.
            ClearBackStack();
            CurrentViewName = "Welcome";
        }

        /// <summary>
        /// Navigates to the MFT view.
        /// </summary>
        public async void NavigateToMFT()
        {
            if (_mainFrame == null) return;

            this.IsQuerying = true;

            // The database is opened on the first data navigation, or again after
            // RefreshCurrentView or an analysis run has released it.
            if (_sqliteHandler == null)
            {
                await InitializeDatabaseAsync();
            }

            var vm = GetFrameworkViewModel("MFT");
            _mftView ??= new MFTView();
            // When no MFT view model exists, such as when the database file is missing, the page
            // binds to this object instead; the cast to object gives both sides of ?? one type.
            _mftView.DataContext = vm ?? (object)this;

            // Wait for the initial query to finish if it's SQLite
            if (vm is SqliteDataViewModel<MFTEntry> sqliteVm)
            {
                // Polls every 50 ms until the first page load started by the view model's
                // constructor has finished, so the MFT page appears with its rows already loaded.
                while (sqliteVm.IsQuerying)
                {
                    await Task.Delay(50);
                }
            }

            _mainFrame.Navigate(_mftView);
            ClearBackStack();
            CurrentViewName = "MFT";
            this.IsQuerying = false;
        }

        /// <summary>
        /// Navigates to the Journal (USN) view.
        /// </summary>
        public async void NavigateToJournal()
        {
            if (_mainFrame == null) return;

            if (_sqliteHandler == null)
            {
                await InitializeDatabaseAsync();
            }

            // Looked up as "USN", the name UsnViewModel passes to its base, while the current view
            // itself is recorded as "Journal".
            var vm = GetFrameworkViewModel("USN");
            _usnView ??= new USNView();
            _usnView.DataContext = vm ?? (object)this;
            
            _mainFrame.Navigate(_usnView);
            ClearBackStack();
            CurrentViewName = "Journal";
        }

        /// <summary>
        /// Navigates to the Logfile view.
        /// </summary>
        public async void NavigateToLogfile()
        {
            if (_mainFrame == null) return;

            if (_sqliteHandler == null)
            {
                await InitializeDatabaseAsync();
            }

            var vm = GetFrameworkViewModel("Logfile");
            _logfileView ??= new LogfileView();
            _logfileView.DataContext = vm ?? (object)this;
            
            _mainFrame.Navigate(_logfileView);
            ClearBackStack();
            CurrentViewName = "Logfile";
        }

        public async void NavigateToI30()
        {
            if (_mainFrame == null) return;
            if (_sqliteHandler == null) await InitializeDatabaseAsync();

            var vm = GetFrameworkViewModel("I30");
            // InitializeDatabaseAsync does not create the I30 view model; the first navigation
            // here builds and registers one, and later navigations find it by name until the list
            // is cleared.
            if (vm == null && _sqliteHandler != null)
            {
                vm = new SqliteDataViewModel<I30Entry>("I30",
                    _sqliteHandler.BuildI30OrderByClause,
                    _sqliteHandler.GetI30Count,
                    _sqliteHandler.GetI30Entries,
                    _sqliteHandler.GetFilteredI30Count,
                    _sqliteHandler.GetFilteredI30Entries);
                RegisterFrameworkViewModel(vm);
            }

            // The page instance is reused across visits and only its DataContext is replaced, so
            // after a refresh it binds to the new view model.
            _i30View ??= new I30View();
            _i30View.DataContext = vm ?? (object)this;
            _mainFrame.Navigate(_i30View);
            ClearBackStack();
            CurrentViewName = "I30";
        }

        public async void NavigateToObjectId()
        {
            if (_mainFrame == null) return;
            if (_sqliteHandler == null) await InitializeDatabaseAsync();

            var vm = GetFrameworkViewModel("ObjectId");
            if (vm == null && _sqliteHandler != null)
            {
                vm = new SqliteDataViewModel<ObjectIdEntry>("ObjectId",
                    _sqliteHandler.BuildObjectIdOrderByClause,
                    _sqliteHandler.GetObjectIdCount,
                    _sqliteHandler.GetObjectIdEntries,
                    _sqliteHandler.GetFilteredObjectIdCount,
                    _sqliteHandler.GetFilteredObjectIdEntries);
                RegisterFrameworkViewModel(vm);
            }

            _objIdView ??= new ObjIDView();
            _objIdView.DataContext = vm ?? (object)this;
            _mainFrame.Navigate(_objIdView);
            ClearBackStack();
            CurrentViewName = "ObjectId";
        }

        public async void NavigateToAnomaly()
        {
            if (_mainFrame == null) return;
            if (_sqliteHandler == null) await InitializeDatabaseAsync();

            var vm = GetFrameworkViewModel("Anomaly");
            if (vm == null && _sqliteHandler != null)
            {
                vm = new SqliteDataViewModel<AnomalyEntry>("Anomaly",
                    _sqliteHandler.BuildAnomalyOrderByClause,
                    _sqliteHandler.GetAnomalyCount,
                    _sqliteHandler.GetAnomalyEntries,
                    _sqliteHandler.GetFilteredAnomalyCount,
                    _sqliteHandler.GetFilteredAnomalyEntries);
                RegisterFrameworkViewModel(vm);
            }

            _anomalyView ??= new AnomalyView();
            _anomalyView.DataContext = vm ?? (object)this;
            _mainFrame.Navigate(_anomalyView);
            ClearBackStack();
            CurrentViewName = "Anomaly";
        }

        /// <summary>
        /// Removes entries for as long as CanGoBack reports any, leaving the frame with no back
        /// history.
        /// </summary>
        private void ClearBackStack()
        {
            if (_mainFrame == null) return;
            while (_mainFrame.CanGoBack)
                _mainFrame.RemoveBackEntry();
        }

        /// <summary>
        /// Analysis defaults: multithreading and duplicate reduction on, MFT-only parsing off.
        /// </summary>
        private bool _useMultiThreading = true;
        private bool _reduceDuplicates = true;
        private bool _parseOnlyMFT;
        private bool _isAnalysisRunning;
        /// <summary>
        /// Latest step reported by the orchestrator, with each "|" shown as a space, and "Done"
        /// after a successful run.
        /// </summary>
        private string _progressStep;
        private string _errorMessage;
        private int _totalAnomalies;
        /// <summary>
        /// Comma-separated drive letters from the last run; an empty string when the orchestrator
        /// reports none.
        /// </summary>
        private string _detectedDrives;

        /// <summary>
        /// The analysis options shown on the Welcome view, handed to the orchestrator.
        /// </summary>
        public bool UseMultiThreading { get => _useMultiThreading; set { _useMultiThreading = value; OnPropertyChanged(); } }
        /// <summary>
        /// These setters raise PropertyChanged on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public bool ReduceDuplicates { get => _reduceDuplicates; set { _reduceDuplicates = value; OnPropertyChanged(); } }
        public bool ParseOnlyMFT { get => _parseOnlyMFT; set { _parseOnlyMFT = value; OnPropertyChanged(); } }
        public bool IsAnalysisRunning { get => _isAnalysisRunning; private set { _isAnalysisRunning = value; OnPropertyChanged(); } }
        public string ProgressStep { get => _progressStep; private set { _progressStep = value; OnPropertyChanged(); } }
        public string ErrorMessage { get => _errorMessage; private set { _errorMessage = value; OnPropertyChanged(); } }
        public int TotalAnomalies { get => _totalAnomalies; private set { _totalAnomalies = value; OnPropertyChanged(); } }
        public string DetectedDrives { get => _detectedDrives; private set { _detectedDrives = value; OnPropertyChanged(); } }

        /// <summary>
        /// Runs a whole analysis off the UI thread with the Welcome view's options, shows each
        /// progress step and any failure (administrator rights, OS version, storage space), then
        /// reopens the database and shows the anomaly total and the detected drives.
        /// </summary>
        public virtual async void StartAllTraces()
        {
            // A second call while a run is in progress returns at once.
            if (IsAnalysisRunning) return;
            IsAnalysisRunning = true;
            // Clears the previous run's error so it is not shown during the new run.
            ErrorMessage = null;

            var orchestrator = new MFTPlusOrchestrator
            {
                UseMultiThreading = UseMultiThreading,
                ReduceDuplicates = ReduceDuplicates,
                ParseOnlyMFT = ParseOnlyMFT
            };
            // Each progress report replaces ProgressStep, so for example "a|b" is shown as "a b".
            orchestrator.ProgressChanged += (s, step) => ProgressStep = step.Replace("|", " ");
            try
            {
                // The run deletes and rewrites the database file, so this window's handler lets
                // go of it first.
                _sqliteHandler?.Dispose();
                _sqliteHandler = null;
                // Start runs on a thread-pool thread so the window stays responsive; any exception
                // it throws is rethrown by the await and caught below.
                await Task.Run(orchestrator.Start);
                ProgressStep = "Done";
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                // Read in finally, so the anomaly total and drives of a failed run are shown too;
                // a null drive list becomes an empty string through Enumerable.Empty.
                TotalAnomalies = orchestrator.TotalAnomalies;
                DetectedDrives = string.Join(", ", orchestrator.GetDetectedDrives()?.Select(d => d.DriveLetter) ?? Enumerable.Empty<string>());
                IsAnalysisRunning = false;
            }
            // Reached after both success and failure, this reopens the rewritten database and
            // re-navigates to the current page with new view models.
            RefreshData();
        }

        /// <summary>
        /// Unlike RefreshData, this does not reopen the database: it lets the handler go, so the
        /// next data view opens it again with fresh view models, and always ends on Welcome.
        /// </summary>
        public void RefreshCurrentView()
        {
            // Clear all views
            _mftView = null;
            _usnView = null;
            _logfileView = null;
            _i30View = null;
            _objIdView = null;
            _anomalyView = null;

            // Reset data state
            IsDataLoaded = false;
            // Disposing releases the file; the next data navigation sees a null handler and opens
            // it again.
            _sqliteHandler?.Dispose();
            _sqliteHandler = null;

            // Clear all framework view models
            ClearFrameworkViewModels();

            // Navigate back to welcome
            NavigateToWelcome();
        }

        /// <summary>
        /// Reinitializes the current view by clearing its cached state and forcing regeneration.
        /// </summary>
        public void ReloadCurrentView()
        {
            // Captured before the pages are reset; the handler and the registered view models are
            // kept, so the new pages bind to the existing view models and Welcome is rebuilt as
            // well.
            string currentView = CurrentViewName;

            // Reset all view instances so they get regenerated fresh
            _welcomeView = null;
            _mftView = null;
            _usnView = null;
            _logfileView = null;
            _i30View = null;
            _objIdView = null;
            _anomalyView = null;

            // Navigate to the current view with fresh instances
            switch (currentView)
            {
                case "Welcome": NavigateToWelcome(); break;
                case "MFT": NavigateToMFT(); break;
                case "Journal": NavigateToJournal(); break;
                case "Logfile": NavigateToLogfile(); break;
                case "I30": NavigateToI30(); break;
                case "ObjectId": NavigateToObjectId(); break;
                case "Anomaly": NavigateToAnomaly(); break;
                // Any unrecognized name falls back to Welcome.
                default: NavigateToWelcome(); break;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // The caller's member name is supplied through CallerMemberName, so the setters call
            // OnPropertyChanged() with no argument.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
