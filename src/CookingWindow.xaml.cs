/*
 * Shows a recipe one step at a time in a WPF window, with the step's text, image, video,
 * completion flag and countdown timer. A CookingSession holds the step index, the completion flags
 * and the timer. The window asks the session for its state after each action and rewrites the
 * controls, mostly through ShowCurrentStep, which runs at construction, on navigation and after a
 * timer save. The session's tick and completion events drive the countdown text. Saving an edited
 * timer back to the recipe awaits a quick-update service, and during that wait _isSavingTimer
 * blocks closing and the navigation and timer keys.
 */
using JaldeNo.Models;
using JaldeNo.Services;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;

namespace JaldeNo
{
    public partial class CookingWindow : Window
    {
        /// <summary>
        /// Owns the step index, completion state and countdown for this window; its events are
        /// subscribed in the constructor and detached and disposed in OnClosed.
        /// </summary>
        private readonly CookingSession _session;
        private readonly RecipeMediaService _recipeMediaService = new RecipeMediaService();
        private readonly RecipeQuickUpdateService _quickUpdateService = new RecipeQuickUpdateService();
        /// <summary>
        /// Taken from the shared AppServices instance rather than created here, unlike the two
        /// media and update services above.
        /// </summary>
        private readonly LocalizationService _localization = AppServices.Localization;
        private readonly Recipe _recipe;
        /// <summary>
        /// These four fields are written by EnterFullScreen and read back by ExitFullScreen, so
        /// they hold meaningful values only after full screen has been entered once.
        /// </summary>
        private WindowState _previousWindowState;
        private WindowStyle _previousWindowStyle;
        private ResizeMode _previousResizeMode;
        private bool _previousTopmost;
        /// <summary>
        /// True only while SaveTimerToRecipe_Click awaits the save; OnClosing and Window_KeyDown
        /// check it to refuse closing and the arrow and space keys.
        /// </summary>
        private bool _isSavingTimer;

        public CookingWindow(Recipe recipe)
        {
            // InitializeComponent must run before ShowCurrentStep, because ShowCurrentStep writes
            // to the named XAML controls.
            InitializeComponent();
            WindowLayoutService.ConstrainToWorkArea(this);
            _recipe = recipe;
            _session = new CookingSession(recipe);
            // Subscribed before the first ShowCurrentStep so the countdown text follows the
            // session from the start.
            _session.TimerTicked += Session_TimerTicked;
            _session.TimerCompleted += Session_TimerCompleted;
            ShowCurrentStep();
        }

        /// <summary>
        /// Clamps size first and position second, so the position checks use the reduced size.
        /// Example: a work area 1920 wide at left 0 and a window 800 wide at Left 1500 gives 1500 +
        /// 800 = 2300 &gt; 1920, so Left becomes 1920 - 800 = 1120. Because Width is already at
        /// most the work area width, the right-edge correction never pushes Left below the work
        /// area's left edge.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var workArea = SystemParameters.WorkArea;
            MaxWidth = workArea.Width;
            MaxHeight = workArea.Height;
            if (Width > workArea.Width) Width = workArea.Width;
            if (Height > workArea.Height) Height = workArea.Height;
            if (Left < workArea.Left) Left = workArea.Left;
            if (Top < workArea.Top) Top = workArea.Top;
            if (Left + Width > workArea.Right) Left = workArea.Right - Width;
            if (Top + Height > workArea.Bottom) Top = workArea.Bottom - Height;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Handlers are detached before Dispose so the session keeps no reference to this
            // window's methods.
            _session.TimerTicked -= Session_TimerTicked;
            _session.TimerCompleted -= Session_TimerCompleted;
            _session.Dispose();
            StopEmbeddedStepVideo();
            base.OnClosed(e);
        }
        /// <summary>
        /// Escape calls Close, so both the close button and the key land here; while a timer save
        /// is pending the close is cancelled without a message.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (_isSavingTimer)
            {
                e.Cancel = true;
                return;
            }

            base.OnClosing(e);
        }
        /// <summary>
        /// Central redraw of the whole step view. With no steps it writes placeholders and disables
        /// every control. If the session has steps but CurrentStep is null, it returns and leaves
        /// the previous display unchanged. The index text is 1-based: index 0 of a 5-step recipe is
        /// shown with 1 and 5.
        /// </summary>
        private void ShowCurrentStep()
        {
            if (!_session.HasSteps)
            {
                StepTitleText.Text = _localization.Get("Cooking.NoSteps");
                StepDescriptionText.Text = string.Empty;
                StepIndexText.Text = string.Empty;
                TimerInfoText.Text = string.Empty;
                CountdownText.Text = "00:00";
                BottomHintText.Text = _localization.Get("Cooking.NoSteps");
                PreviousButton.IsEnabled = false;
                NextButton.IsEnabled = false;
                SetTimerControlsEnabled(false);
                HideStepImage();
                HideStepVideo();
                StepCompletedCheckBox.IsChecked = false;
                StepCompletedCheckBox.IsEnabled = false;
                CompletedBadge.Visibility = Visibility.Collapsed;
                return;
            }
            var step = _session.CurrentStep;

            if (step == null)
            {
                return;
            }

            RecipeTitleText.Text = _recipe.Title;
            StepIndexText.Text = _localization.Format("Cooking.StepIndex", _session.CurrentStepIndex + 1, _recipe.Steps.Count);
            StepTitleText.Text = step.Title;
            StepDescriptionText.Text = step.Text;
            BottomHintText.Text = _localization.Format("Cooking.CurrentStep", step.Title);

            // Image and video are reloaded for every redraw, so a step without media clears
            // whatever the previous step showed.
            LoadStepImage(step);

            UpdateStepVideo(step);

            PreviousButton.IsEnabled = _session.CanMovePrevious;
            NextButton.IsEnabled = _session.CanMoveNext;

            UpdateTimerUiForCurrentStep();
            UpdateCompletionUiForCurrentStep();
        }

        /// <summary>
        /// Setting IsChecked to a different value raises the Checked or Unchecked handler, which
        /// writes the same value back into the session, so this refresh causes no change in state.
        /// </summary>
        private void UpdateCompletionUiForCurrentStep()
        {
            if (!_session.HasSteps)
            {
                StepCompletedCheckBox.IsChecked = false;
                StepCompletedCheckBox.IsEnabled = false;
                CompletedBadge.Visibility = Visibility.Collapsed;
                return;
            }

            StepCompletedCheckBox.IsEnabled = true;
            StepCompletedCheckBox.IsChecked = _session.IsCurrentStepCompleted;
            CompletedBadge.Visibility = _session.IsCurrentStepCompleted ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateTimerUiForCurrentStep()
        {
            // Matches only when the step has a TimerSeconds value above zero; a null or zero value
            // takes the no-timer branch and disables all timer controls.
            if (_session.CurrentStep?.TimerSeconds is int seconds && seconds > 0)
            {
                UpdateTimerInfoText(seconds);

                // The countdown shows the session's remaining time, not the step's value, so a
                // running or paused timer keeps its position across redraws.
                CountdownText.Text = FormatTime(_session.RemainingTime);
                // Splits OriginalTime into whole minutes and leftover seconds for editing, so 90
                // seconds fills the boxes with 1 and 30.
                TimerMinutesTextBox.Text = ((int)_session.OriginalTime.TotalMinutes).ToString();
                TimerSecondsTextBox.Text = _session.OriginalTime.Seconds.ToString();

                SetTimerControlsEnabled(true);
            }
            else
            {
                TimerInfoText.Text = _localization.Get("Cooking.NoTimer");
                CountdownText.Text = "00:00";
                TimerMinutesTextBox.Text = string.Empty;
                TimerSecondsTextBox.Text = string.Empty;
                SetTimerControlsEnabled(false);
            }
        }

        /// <summary>
        /// Picks one of three texts. 125 seconds gives 2 and 5 and the minutes-and-seconds text;
        /// 120 gives 2 and 0 and the minutes-only text; 45 gives 0 and 45 and the seconds-only
        /// text. Zero would reach the seconds text with 0, but callers pass only positive values.
        /// </summary>
        private void UpdateTimerInfoText(int totalSeconds)
        {
            var minutes = totalSeconds / 60;
            var seconds = totalSeconds % 60;

            if (minutes > 0 && seconds > 0)
            {
                TimerInfoText.Text = _localization.Format("Cooking.RecommendedMinutesSeconds", minutes, seconds);
                return;
            }

            if (minutes > 0)
            {
                TimerInfoText.Text = _localization.Format("Cooking.RecommendedMinutes", minutes);
                return;
            }

            TimerInfoText.Text = _localization.Format("Cooking.RecommendedSeconds", seconds);
        }

        private string FormatTime(TimeSpan time)
        {
            // Uses TotalMinutes truncated to an int, so hours are folded into minutes rather than
            // wrapped: 1 hour 5 minutes shows as 65:00.
            var minutes = (int)time.TotalMinutes;

            return $"{minutes:00}:{time.Seconds:00}";
        }

        /// <summary>
        /// One switch for every timer control, including the edit boxes and both apply buttons, so
        /// the timer area is enabled or disabled as a unit.
        /// </summary>
        private void SetTimerControlsEnabled(bool enabled)
        {
            StartTimerButton.IsEnabled = enabled;
            PauseTimerButton.IsEnabled = enabled;
            StopTimerButton.IsEnabled = enabled;
            RestartTimerButton.IsEnabled = enabled;
            TimerMinutesTextBox.IsEnabled = enabled;
            TimerSecondsTextBox.IsEnabled = enabled;
            ApplyTimerOnlyForCurrentCookingButton.IsEnabled = enabled;
            SaveTimerToRecipeButton.IsEnabled = enabled;
        }

        /// <summary>
        /// Reads the two edit boxes into one total. Text that does not parse, including an empty
        /// box, counts as 0, so an empty minutes box with 30 seconds gives 30. Checks run in order:
        /// negatives, then seconds above 59, then a total of zero; each failure shows a warning and
        /// returns false. Example: 2 and 5 give 2 * 60 + 5 = 125.
        /// </summary>
        private bool TryGetEditedTimerSeconds(out int totalSeconds)
        {
            totalSeconds = 0;

            if (!int.TryParse(TimerMinutesTextBox.Text, out var minutes))
                minutes = 0;

            if (!int.TryParse(TimerSecondsTextBox.Text, out var seconds))
                seconds = 0;

            if (minutes < 0 || seconds < 0)
            {
                ShowInvalidTimer("Cooking.TimerNegative");
                return false;
            }

            if (seconds > 59)
            {
                ShowInvalidTimer("Cooking.SecondsRange");
                return false;
            }

            totalSeconds = (minutes * 60) + seconds;

            if (totalSeconds <= 0)
            {
                ShowInvalidTimer("Cooking.TimerPositive");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Modal warning; the caller returns false right after it, so nothing is applied.
        /// </summary>
        private void ShowInvalidTimer(string messageKey)
        {
            MessageBox.Show(
                _localization.Get(messageKey),
                _localization.Get("Cooking.InvalidValue"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Changes only the running session, not the recipe, so the new time is lost when the
        /// window closes or the step is redrawn from the recipe.
        /// </summary>
        private void ApplyTimerOnlyForCurrentCooking_Click(object sender, RoutedEventArgs e)
        {
            if (!_session.HasSteps)
            {
                return;
            }

            if (!TryGetEditedTimerSeconds(out var totalSeconds))
            {
                return;
            }

            _session.ApplyTemporaryTimer(totalSeconds);

            // The info text states the temporary time, taken back from the session's OriginalTime
            // after it applied the value.
            TimerInfoText.Text = _localization.Format("Cooking.TemporaryTime", FormatTime(_session.OriginalTime));
            CountdownText.Text = FormatTime(_session.RemainingTime);
        }

        /// <summary>
        /// Writes the edited timer into the stored recipe. After validation and a yes/no
        /// confirmation it locks navigation and the timer controls, sets _isSavingTimer and awaits
        /// the save. It then updates the in-memory step and, if that step is still current, the
        /// session. The finally block always clears the flag and redraws, which re-enables the
        /// controls from the session's state.
        /// </summary>
        private async void SaveTimerToRecipe_Click(object sender, RoutedEventArgs e)
        {
            if (!_session.HasSteps)
            {
                return;
            }

            if (!TryGetEditedTimerSeconds(out var totalSeconds))
            {
                return;
            }

            var minutes = totalSeconds / 60;
            var seconds = totalSeconds % 60;
            // Same format as the countdown, so 125 seconds is offered as 02:05.
            var newTimeText = $"{minutes:00}:{seconds:00}";

            var confirmation = MessageBox.Show(
                _localization.Format("Cooking.SaveTimerQuestion", newTimeText),
                _localization.Get("Cooking.SaveTimerTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmation != MessageBoxResult.Yes)
            {
                return;
            }

            // Captured before the await so the step saved and the later session update refer to
            // the same step.
            var targetStep = _session.CurrentStep;
            if (targetStep == null)
            {
                return;
            }

            // Both the controls and the flag are set before the await, since an async void handler
            // returns to the dispatcher there and the window stays live.
            PreviousButton.IsEnabled = false;
            NextButton.IsEnabled = false;
            SetTimerControlsEnabled(false);
            _isSavingTimer = true;

            try
            {
                await _quickUpdateService.SaveUpdatedCopyAsync(
                    _recipe,
                    updated =>
                    {
                        // Runs on the copy being saved, so the step is found by Id rather than by
                        // reference. If the step is missing, the throw aborts the save and the
                        // catch below reports it.
                        var savedStep = updated.Steps.FirstOrDefault(candidate => candidate.Id == targetStep.Id)
                            ?? throw new InvalidDataException(_localization.Get("Cooking.StepMissingOnSave"));
                        savedStep.TimerSeconds = totalSeconds;
                    });

                // Reached only when the save completed without an exception, so the in-memory
                // recipe changes only after the stored copy does.
                targetStep.TimerSeconds = totalSeconds;
                // The session's timer is reset only if the step shown is still the one that was
                // saved.
                if (ReferenceEquals(_session.CurrentStep, targetStep))
                {
                    _session.ApplySavedTimer(totalSeconds);
                }

                UpdateTimerInfoText(totalSeconds);
                CountdownText.Text = FormatTime(_session.RemainingTime);

                MessageBox.Show(
                    _localization.Get("Cooking.TimerSaved"),
                    _localization.Get("Main.Done"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    _localization.Format("Cooking.SaveFailed", ex.Message),
                    _localization.Get("Common.Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // The flag is cleared before the redraw so ShowCurrentStep and the key handler see
                // the window as unlocked again.
                _isSavingTimer = false;
                ShowCurrentStep();
            }
        }

        /// <summary>
        /// Start and pause leave the countdown text to the session's TimerTicked event.
        /// </summary>
        private void StartTimerButton_Click(object sender, RoutedEventArgs e)
        {
            _session.StartTimer();
        }

        private void PauseTimerButton_Click(object sender, RoutedEventArgs e)
        {
            _session.PauseOrResumeTimer();
        }

        private void StopTimerButton_Click(object sender, RoutedEventArgs e)
        {
            // Stop and restart change the remaining time without waiting for a tick, so the text
            // is refreshed at once.
            _session.StopTimer();

            CountdownText.Text = FormatTime(_session.RemainingTime);
        }

        private void RestartTimerButton_Click(object sender, RoutedEventArgs e)
        {
            _session.RestartTimer();

            CountdownText.Text = FormatTime(_session.RemainingTime);
        }

        private void Session_TimerTicked(object? sender, EventArgs e)
        {
            CountdownText.Text = FormatTime(_session.RemainingTime);
        }

        /// <summary>
        /// Replaces the countdown with the done text, plays the system exclamation sound, refreshes
        /// the completion controls from the session, then shows a modal notice that blocks until
        /// dismissed.
        /// </summary>
        private void Session_TimerCompleted(object? sender, EventArgs e)
        {
            CountdownText.Text = _localization.Get("Main.Done");
            System.Media.SystemSounds.Exclamation.Play();
            UpdateCompletionUiForCurrentStep();

            MessageBox.Show(
                _localization.Get("Cooking.TimerFinished"),
                _localization.Get("Cooking.Timer"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Also raised when UpdateCompletionUiForCurrentStep sets IsChecked; the guard ignores it
        /// when there are no steps.
        /// </summary>
        private void StepCompletedCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (!_session.HasSteps)
            {
                return;
            }

            _session.SetCurrentStepCompleted(true);
            CompletedBadge.Visibility = Visibility.Visible;
        }

        private void StepCompletedCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!_session.HasSteps)
            {
                return;
            }

            _session.SetCurrentStepCompleted(false);
            CompletedBadge.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The session decides whether a move happens; the view is redrawn either way. The arrow
        /// keys call this directly, whatever the button's enabled state.
        /// </summary>
        private void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            _session.MovePrevious();
            ShowCurrentStep();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            _session.MoveNext();
            ShowCurrentStep();
        }
        /// <summary>
        /// Shows the step image only when the step names one, the recipe has a folder, the resolver
        /// maps the name to a local path and the file exists; otherwise, or on any exception, the
        /// image button is hidden.
        /// </summary>
        private void LoadStepImage(RecipeStep step)
        {
            if (string.IsNullOrWhiteSpace(step.Image) ||
                string.IsNullOrWhiteSpace(_recipe.FolderPath))
            {
                HideStepImage();
                return;
            }

            try
            {
                if (!RecipePathResolver.TryResolveLocalPath(_recipe.FolderPath, step.Image, out var fullPath))
                {
                    HideStepImage();
                    return;
                }

                if (!File.Exists(fullPath))
                {
                    HideStepImage();
                    return;
                }

                var bitmap = new BitmapImage();

                bitmap.BeginInit();
                bitmap.UriSource = new Uri(fullPath, UriKind.Absolute);
                // OnLoad makes EndInit read the whole image into memory, so the file is not kept
                // open after loading.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();

                StepImage.Source = bitmap;
                StepImageButton.Visibility = Visibility.Visible;
            }
            catch
            {
                HideStepImage();
            }
        }

        private void HideStepImage()
        {
            StepImage.Source = null;
            StepImageButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Stops any playing video first so the previous step's clip does not keep running. A web
        /// target shows its URL and a thumbnail with the embedded player hidden; a local target
        /// must exist on disk and is loaded into the embedded player.
        /// </summary>
        private void UpdateStepVideo(RecipeStep step)
        {
            StopEmbeddedStepVideo();

            if (!_recipeMediaService.HasVideo(step))
            {
                HideStepVideo();
                return;
            }

            var target = _recipeMediaService.ResolveStepVideoTarget(_recipe, step);
            if (string.IsNullOrWhiteSpace(target))
            {
                HideStepVideo();
                return;
            }

            StepVideoPanel.Visibility = Visibility.Visible;
            StepVideoButton.Visibility = Visibility.Visible;

            if (_recipeMediaService.IsWebVideoTarget(target))
            {
                StepVideoPlayer.Visibility = Visibility.Collapsed;
                StepVideoPlaybackControls.Visibility = Visibility.Collapsed;
                StepWebVideoInfo.Visibility = Visibility.Visible;
                StepWebVideoUrlText.Text = target;
                LoadWebVideoThumbnail(target);
                return;
            }

            try
            {
                // GetFullPath resolves a relative target against the process's current directory;
                // an invalid path throws and is caught below, hiding the video area.
                var fullPath = Path.GetFullPath(target);

                if (!File.Exists(fullPath))
                {
                    HideStepVideo();
                    return;
                }

                StepWebVideoInfo.Visibility = Visibility.Collapsed;
                StepWebVideoUrlText.Text = string.Empty;
                StepWebVideoThumbnail.Source = null;
                StepWebVideoThumbnail.Visibility = Visibility.Collapsed;
                StepVideoPlayer.Source = new Uri(fullPath, UriKind.Absolute);
                StepVideoPlayer.Visibility = Visibility.Visible;
                StepVideoPlaybackControls.Visibility = Visibility.Visible;
            }
            catch
            {
                HideStepVideo();
            }
        }

        /// <summary>
        /// Resets every video-related control, leaving no URL, thumbnail or player source from an
        /// earlier step.
        /// </summary>
        private void HideStepVideo()
        {
            StopEmbeddedStepVideo();

            StepVideoPanel.Visibility = Visibility.Collapsed;
            StepVideoPlayer.Visibility = Visibility.Collapsed;
            StepWebVideoInfo.Visibility = Visibility.Collapsed;
            StepWebVideoUrlText.Text = string.Empty;
            StepWebVideoThumbnail.Source = null;
            StepWebVideoThumbnail.Visibility = Visibility.Collapsed;
            StepVideoPlaybackControls.Visibility = Visibility.Collapsed;
            StepVideoButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Clears the old thumbnail first so a step without one does not show the previous step's
        /// picture. A URL that is not absolute makes the Uri constructor throw, which the catch
        /// turns into a hidden thumbnail.
        /// </summary>
        private void LoadWebVideoThumbnail(string target)
        {
            StepWebVideoThumbnail.Source = null;
            StepWebVideoThumbnail.Visibility = Visibility.Collapsed;

            var thumbnailUrl = _recipeMediaService.GetVideoThumbnailUrl(target);
            if (string.IsNullOrWhiteSpace(thumbnailUrl))
            {
                return;
            }

            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(thumbnailUrl, UriKind.Absolute);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();

                StepWebVideoThumbnail.Source = bitmap;
                StepWebVideoThumbnail.Visibility = Visibility.Visible;
            }
            catch
            {
                StepWebVideoThumbnail.Source = null;
                StepWebVideoThumbnail.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Called on every step change, when hiding the video and from OnClosed, so it runs even
        /// when no video was ever loaded.
        /// </summary>
        private void StopEmbeddedStepVideo()
        {
            try
            {
                StepVideoPlayer.Stop();
                StepVideoPlayer.Source = null;
            }
            catch
            {
                // Safe during window shutdown.
            }
        }

        /// <summary>
        /// Checks the same conditions as LoadStepImage again instead of keeping the resolved path,
        /// and returns silently if any fails. The preview is owned by the main window when there is
        /// one, otherwise by this window.
        /// </summary>
        private void StepImageButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_session.HasSteps)
            {
                return;
            }

            var step = _session.CurrentStep;
            if (step == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(step.Image) ||
                string.IsNullOrWhiteSpace(_recipe.FolderPath))
            {
                return;
            }

            if (!RecipePathResolver.TryResolveLocalPath(_recipe.FolderPath, step.Image, out var fullPath))
            {
                return;
            }

            if (!File.Exists(fullPath))
            {
                return;
            }

            try
            {
                var preview = new ImagePreviewWindow(
                    fullPath,
                    step.Title)
                {
                    Owner = Application.Current.MainWindow ?? this
                };

                preview.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    _localization.Format("Main.OpenImageFailed", ex.Message),
                    _localization.Get("Common.Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opening is handed to the media service for both web and local targets; any failure is
        /// shown with the exception message.
        /// </summary>
        private void StepVideoButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_session.HasSteps || _session.CurrentStep == null)
            {
                return;
            }

            try
            {
                _recipeMediaService.OpenStepVideo(_recipe, _session.CurrentStep);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    _localization.Format("Main.OpenVideoFailed", ex.Message),
                    _localization.Get("Common.Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// These act on whatever source the embedded player holds; for a web target the player and
        /// its controls are hidden.
        /// </summary>
        private void PlayStepVideoButton_Click(object sender, RoutedEventArgs e) => StepVideoPlayer.Play();
        private void PauseStepVideoButton_Click(object sender, RoutedEventArgs e) => StepVideoPlayer.Pause();
        private void StopStepVideoButton_Click(object sender, RoutedEventArgs e) => StepVideoPlayer.Stop();

        /// <summary>
        /// The toggle button drives full screen; F11 flips its IsChecked, which raises these
        /// handlers.
        /// </summary>
        private void FullScreenToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            EnterFullScreen();
        }

        private void FullScreenToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            ExitFullScreen();
        }

        /// <summary>
        /// Saves the current window settings before changing them. The style is set to None before
        /// the state becomes Maximized, so the maximized window has no border or title bar; Topmost
        /// keeps it above other windows.
        /// </summary>
        private void EnterFullScreen()
        {
            _previousWindowState = WindowState;
            _previousWindowStyle = WindowStyle;
            _previousResizeMode = ResizeMode;
            _previousTopmost = Topmost;

            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            Topmost = true;
        }

        /// <summary>
        /// Restores the four values saved by EnterFullScreen, style and resize mode before the
        /// state.
        /// </summary>
        private void ExitFullScreen()
        {
            WindowStyle = _previousWindowStyle;
            ResizeMode = _previousResizeMode;
            WindowState = _previousWindowState;
            Topmost = _previousTopmost;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // While a timer save awaits, the keys for navigation and the timer are locked like
            // their buttons.
            if (_isSavingTimer && e.Key is Key.Right or Key.Left or Key.Space)
            {
                return;
            }

            // Each key calls the same handler as its button. Escape goes through Close and so
            // through OnClosing. The event is not marked handled.
            if (e.Key == Key.Right)
            {
                NextButton_Click(sender, e);
            }
            else if (e.Key == Key.Left)
            {
                PreviousButton_Click(sender, e);
            }
            else if (e.Key == Key.Escape)
            {
                Close();
            }
            else if (e.Key == Key.F11)
            {
                // Flipping IsChecked raises the toggle's Checked or Unchecked handler, which
                // enters or leaves full screen.
                FullScreenToggleButton.IsChecked = !FullScreenToggleButton.IsChecked;
            }
            else if (e.Key == Key.Space)
            {
                // Space does nothing when the session reports no timer; otherwise it pauses a
                // running timer and starts one that is not running.
                if (!_session.HasTimer)
                {
                    return;
                }

                if (_session.IsTimerRunning)
                {
                    PauseTimerButton_Click(sender, e);
                }
                else
                {
                    StartTimerButton_Click(sender, e);
                }
            }
        }
    }
}
