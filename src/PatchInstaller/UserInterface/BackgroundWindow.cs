/*
 * Runs one background form on its own STA thread with its own message loop, and lets other threads
 * drive it through static methods. ShowBackgroundWindow starts that thread and blocks until the
 * thread has stored the form in the shared static field and signalled the event. Every other
 * public method sends its change to the form thread with Control.Invoke, which blocks until the
 * change has run. Each public method does nothing while the field is null. After CloseForm clears
 * the field, the progress calls are ignored until ShowBackgroundWindow creates a new form.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using torneTec.SetupGen.PatchInstaller.UserInterface.Forms;

namespace torneTec.SetupGen.PatchInstaller.UserInterface
{
public static class BackgroundWindow
{
    /// <summary>
    /// Volatile, so that the reference written on the form thread is seen by the other threads that
    /// read it without a lock.
    /// </summary>
    private static volatile MainBackgroundForm m_backgroundForm = null;
    static public MainBackgroundForm backgroundForm {
        get { return m_backgroundForm; }
        private set { m_backgroundForm = value;}
    }
    /// <summary>
    /// Starts unsignalled and is set once per created form. Because it is auto-reset, WaitOne
    /// consumes the signal, so the next ShowBackgroundWindow call waits for its own form.
    /// </summary>
    private static AutoResetEvent formCreatedEvent = new AutoResetEvent(false);



    /********************************************************************
     * 
     *                      Display methods
     *
     ********************************************************************/


    public static void ShowBackgroundWindow()
    {
        // A call while a form exists returns at once, so repeated calls do not start another
        // window thread.
        if (backgroundForm != null)
            return;

        torneTec.SetupGen.Helpers.Logging.Log.Logger.Trace("Creating BackgroundWindow thread. ({0})", DateTime.Now.ToString("HH:mm:ss.ffffff"));

        Thread thread = new Thread(ShowFormThread);
        thread.IsBackground = true;
        // A Windows Forms UI thread must be STA. As a background thread it does not keep the
        // process alive once the foreground threads have ended.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        torneTec.SetupGen.Helpers.Logging.Log.Logger.Trace("Waiting for the thread to create the form. ({0})", DateTime.Now.ToString("HH:mm:ss.ffffff"));

        // Waits at most 10000 ms. On timeout only an error is logged; if the field is still null,
        // the later calls skip their work without any error.
        if (formCreatedEvent.WaitOne(10000))
        {
            torneTec.SetupGen.Helpers.Logging.Log.Logger.Trace("Form created. ({0})", DateTime.Now.ToString("HH:mm:ss.ffffff"));
            Thread.Sleep(500);
            torneTec.SetupGen.Helpers.Logging.Log.Logger.Trace("Form created, after sleep. ({0})", DateTime.Now.ToString("HH:mm:ss.ffffff"));
        }
        else
        {
            torneTec.SetupGen.Helpers.Logging.Log.Logger.Error("Timed out waiting for thread to create the form. ({0})", DateTime.Now.ToString("HH:mm:ss.ffffff")); 
        }
    }

    /// <summary>
    /// Runs on the new thread, so the form belongs to this thread. The form is stored before the
    /// event is set, so the waiting caller finds a non-null field. Application.Run then shows the
    /// form and pumps messages until it closes.
    /// </summary>
    private static void ShowFormThread()
    {
        torneTec.SetupGen.Helpers.Logging.Log.Logger.Trace("Thread BackgroundForm: before create form. ({0})", DateTime.Now.ToString("HH:mm:ss.ffffff"));
        // This local hides the static property of the same name; the property is assigned only at
        // the line that copies this local into it.
        MainBackgroundForm backgroundForm = new MainBackgroundForm();
        torneTec.SetupGen.Helpers.Logging.Log.Logger.Trace("Thread BackgroundForm: after create form, before sleep. ({0})", DateTime.Now.ToString("HH:mm:ss.ffffff"));
        Application.DoEvents();
        Thread.Sleep(500);
        BackgroundWindow.backgroundForm = backgroundForm;
        torneTec.SetupGen.Helpers.Logging.Log.Logger.Trace("Thread BackgroundForm: form created. ({0})", DateTime.Now.ToString("HH:mm:ss.ffffff"));
        formCreatedEvent.Set();
        Application.Run(backgroundForm);
    }


    private delegate void AsyncCloseDelegate();
    public static void CloseForm()
    {
        // Invoke blocks until Close has run on the form thread, so the reference is cleared only
        // after the close. Without a form (never created, or closed before) nothing is done.
        if (backgroundForm != null)
        {
            backgroundForm.Invoke(new AsyncCloseDelegate(AsyncCloseForm));

            backgroundForm = null;
        }
    }
    /// <summary>
    /// Runs on the form thread through Invoke. Closing the form that Application.Run was started
    /// with ends that message loop, and with it the thread.
    /// </summary>
    private static void AsyncCloseForm()
    {
        backgroundForm.Close();
    }




    /********************************************************************
     * 
     *                      ProgressBar methods
     *
     ********************************************************************/


    private delegate void AsyncShowProgressBarDelegate();
    public static void ShowProgressBar()
    {
        if (backgroundForm != null)
        {
            backgroundForm.Invoke(new AsyncShowProgressBarDelegate(AsyncShowProgressBar));
        }
    }
    private static void AsyncShowProgressBar()
    {
        // Checked again on the form thread, in case the field was cleared between the public
        // wrapper's check and this call.
        if (backgroundForm != null)
        {
            backgroundForm.pnlProgress.Visible = true;
        }
    }



    private delegate void AsyncHideProgressBarDelegate();
    public static void HideProgressBar()
    {
        if (backgroundForm != null)
        {
            backgroundForm.Invoke(new AsyncHideProgressBarDelegate(AsyncHideProgressBar));
        }
    }
    private static void AsyncHideProgressBar()
    {
        if (backgroundForm != null)
        {
            backgroundForm.pnlProgress.Visible = false;
        }
    }



    private delegate void AsyncSetProgressBarMaximumDelegate(Int32 maxValue);
    public static void SetProgressBarMaximum(Int32 maxValue)
    {
        if (backgroundForm != null)
        {
            backgroundForm.Invoke(new AsyncSetProgressBarMaximumDelegate(AsyncSetProgressBarMaximum), new object[] { maxValue });
        }
    }
    /// <summary>
    /// The label shows the total next to the count; for example, a maximum of 250 displays "250".
    /// </summary>
    private static void AsyncSetProgressBarMaximum(Int32 maxValue)
    {
        backgroundForm.pbarProgress.Maximum = maxValue;
        backgroundForm.lblProgressTotal.Text = maxValue.ToString();        
    }



    private delegate void AsyncSetProgressBarValueDelegate(UInt32 value);
    public static void SetProgressBarValue(UInt32 value)
    {
        if (backgroundForm != null)
        {
            backgroundForm.Invoke(new AsyncSetProgressBarValueDelegate(AsyncSetProgressBarValue), new object[] {value });
        }
    }
    /// <summary>
    /// Value is assigned as given, without the clamping that ProgressBarIncrement applies, so it
    /// must already lie between the bar's Minimum and Maximum.
    /// </summary>
    private static void AsyncSetProgressBarValue(UInt32 value)
    {
        backgroundForm.pbarProgress.Value = (Int32)value;
        backgroundForm.lblProgressCount.Text = value.ToString();
    }



    private delegate void AsyncProgressBarIncrementDelegate(Int32 increment);
    public static void ProgressBarIncrement(Int32 increment)
    {
        if (backgroundForm != null)
        {
            backgroundForm.Invoke(new AsyncProgressBarIncrementDelegate(AsyncProgressBarIncrement), new object[] { increment });
        }
    }
    /// <summary>
    /// Clamps the new value to the bar's range and logs the correction. For example, Value 95,
    /// Maximum 100 and increment 10 give 105, so the value becomes 100. A negative increment that
    /// falls below Minimum is set to Minimum in the same way. The count label shows the clamped
    /// value.
    /// </summary>
    static private void AsyncProgressBarIncrement(Int32 increment)
    {
        int newValue = backgroundForm.pbarProgress.Value + increment;
        if (newValue > backgroundForm.pbarProgress.Maximum)
        {
            torneTec.SetupGen.Helpers.Logging.Log.Logger.Info("Can't increment the ProgressBar from {0} to {1}. Setting value to {2}.", backgroundForm.pbarProgress.Value, newValue, backgroundForm.pbarProgress.Maximum);
            newValue = backgroundForm.pbarProgress.Maximum;
        }
        else if (newValue < backgroundForm.pbarProgress.Minimum)
        {
            torneTec.SetupGen.Helpers.Logging.Log.Logger.Info("Can't increment the ProgressBar from {0} to {1}. Setting value to {2}.", backgroundForm.pbarProgress.Value, newValue, backgroundForm.pbarProgress.Minimum);
            newValue = backgroundForm.pbarProgress.Minimum;
        }
        backgroundForm.pbarProgress.Value = newValue;
        backgroundForm.lblProgressCount.Text = newValue.ToString();
    }



    private delegate void AsyncSetProgressBarActivityDelegate(String activity);
    public static void SetProgressBarActivity(String activity)
    {
        if (backgroundForm != null)
        {
            backgroundForm.Invoke(new AsyncSetProgressBarActivityDelegate(AsyncSetProgressBarActivity), new object[] { activity });
        }
    }
    static private void AsyncSetProgressBarActivity(String activity)
    {
        backgroundForm.lblActivity.Text = activity;
    }
}
}
