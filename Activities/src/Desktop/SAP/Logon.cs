/*
 * Starts a SAP GUI session and waits for the logon to settle. Option 0 runs sapshcut with system,
 * client, user, password and language as arguments. Option 1 runs saplogon, clicks the SID entry,
 * types client, language, password and user into the logon screen and presses Enter. Any other
 * option only opens the SID entry. Every path ends in WaitLogin, which polls a list of element
 * checks until one matches, throwing when the status bar reports an error or the SID error text is
 * present.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using Activities.Desktop.Core;
using Activities.Desktop.Core.Helpers;
using Activities.Desktop.Enums;
using Activities.Desktop.SAP;
using Activities.SAP;
using Activities.SAP.Properties;
using BR.Core;
using BR.Core.Attributes;
using Desktop.Core.Keyboard;

// ReSharper disable once CheckNamespace
namespace Activities.Desktop.Sap;

[LocalizableScreenName("Logon_ScreenName", typeof(Resources))]
[LocalizableDescription("Logon_Description", typeof(Resources))]
[LocalizableOptionList(typeof(Resources), nameof(Resources.Logon_Option0), nameof(Resources.Logon_Option1), nameof(Resources.Logon_Option2))]
[LocalizableOptionsDescriptions(typeof(Resources), nameof(Resources.Logon_Option0_Description), nameof(Resources.Logon_Option1_Description), nameof(Resources.Logon_Option2_Description))]
[LocalizablePath(nameof(Resources.SapActivity_Path), typeof(Resources))]
[Image(typeof(Logon), "Activities.SAP.Icons.sap.png")]
[PathIndex(270, 10)]
public class Logon : BR.Core.Activity
{
    /// <summary>
    /// The SID is matched against the Name of a list text in saplogon and is passed as -system to
    /// sapshcut.
    /// </summary>
    [LocalizableScreenName(nameof(Resources.Logon_SID_ScreenName), typeof(Resources))]
    [LocalizableDescription(nameof(Resources.Logon_SID_Description), typeof(Resources))]
    public string SID { get; set; } = "NPL";

    [LocalizableScreenName(nameof(Resources.Logon_Client_ScreenName), typeof(Resources))]
    [LocalizableDescription(nameof(Resources.Logon_Client_Description), typeof(Resources))]
    [Options(0, 1)]
    public string Client { get; set; } = "001";

    [LocalizableScreenName(nameof(Resources.Logon_Language_ScreenName), typeof(Resources))]
    [LocalizableDescription(nameof(Resources.Logon_Language_Description), typeof(Resources))]
    [Options(0, 1)]
    public string Language { get; set; } = "EN";

    [LocalizableScreenName(nameof(Resources.Logon_User_ScreenName), typeof(Resources))]
    [LocalizableDescription(nameof(Resources.Logon_User_Description), typeof(Resources))]
    [Options(0, 1)]
    public string User { get; set; }

    [LocalizableScreenName(nameof(Resources.Logon_Password_ScreenName), typeof(Resources))]
    [LocalizableDescription(nameof(Resources.Logon_Password_Description), typeof(Resources))]
    [Options(0, 1)]
    public string Password { get; set; }

    [LocalizableScreenName(nameof(Resources.Logon_SecurePassword_ScreenName), typeof(Resources))]
    [LocalizableDescription(nameof(Resources.Logon_SecurePassword_Description), typeof(Resources))]
    [Options(0, 1)]
    public SecureString SecurePassword { get; set; }

    /// <summary>
    /// Execute checks this path with File.Exists before starting anything when option 0 is chosen.
    /// </summary>
    [LocalizableScreenName(nameof(Resources.Logon_PathToSapshcut_ScreenName), typeof(Resources))]
    [LocalizableDescription(nameof(Resources.Logon_PathToSapshcut_Description), typeof(Resources))]
    [Options(0)]
    public string PathToSapshcut { get; set; } = @"C:\Program Files (x86)\SAP\FrontEnd\SAPgui\sapshcut.exe";

    /// <summary>
    /// This path is checked with File.Exists for every option other than 0.
    /// </summary>
    [LocalizableScreenName(nameof(Resources.Logon_PathToLogon_ScreenName), typeof(Resources))]
    [LocalizableDescription(nameof(Resources.Logon_PathToLogon_Description), typeof(Resources))]
    [Options(1, 2)]
    public string PathToLogon { get; set; } = @"C:\Program Files (x86)\SAP\FrontEnd\SAPgui\saplogon.exe";

    /// <summary>
    /// This is the status bar of the main window, wnd[0]. WaitLogin takes its appearance as a sign
    /// that the logon screen has been left.
    /// </summary>
    private const string XpathToSbar = "/SapGuiElement[@Id = '/app/con[0]/ses[0]/wnd[0]/sbar']";

    /// <summary>
    /// This is a message text field in a second window, wnd[1].
    /// </summary>
    private const string XpathInfo = "/SapGuiElement[@Id = '/app/con[0]/ses[0]/wnd[1]/usr/txtMESSTXT1']";

    /// <summary>
    /// The value is computed on every read, so each read yields a deadline 30 seconds from that
    /// moment. Callers copy it into a local to keep one fixed deadline.
    /// </summary>
    private DateTime EndTime => DateTime.UtcNow.AddSeconds(30);

    /// <summary>
    /// '#32770' is the Windows dialog window class. This path matches a dialog at the desktop's top
    /// level, and the next one matches a dialog inside a window whose name contains SAP.
    /// </summary>
    private const string XpathSystemMessage = "/Pane[@ClassName = '#32770']";

    private const string XpathSystemMessageWithSapWindow = "/Window[contains(@Name, 'SAP')]/Pane[@ClassName = '#32770']";

    private const string XpathErrorSID = "/Window[@Name = 'SAP GUI']/Text[@ClassName = 'Static' and @ControlType = 'Text' and @IsDialog = 'False']";

    public override void Execute(int? optionID)
    {
        var password = string.Empty;
        // Options 0 and 1 need a password. A non-blank Password wins. Otherwise a non-empty
        // SecurePassword is turned into plain text through NetworkCredential. If both are empty,
        // an ArgumentException is thrown whose message is the text "password". For example,
        // Password "  " with a three-character SecurePassword uses the secure one.
        if (optionID is 0 or 1)
        {
            password = !string.IsNullOrWhiteSpace(Password)
                ? Password
                : SecurePassword?.Length > 0
                    ? new NetworkCredential(string.Empty, SecurePassword).Password
                    : throw new ArgumentException(nameof(password));
        }

        // Option 0 needs sapshcut; the other options start saplogon.
        if (optionID == 0 ? !File.Exists(PathToSapshcut) : !File.Exists(PathToLogon))
        {
            throw optionID == 0
                ? new FileNotFoundException(nameof(PathToSapshcut))
                : new FileNotFoundException(nameof(PathToLogon));
        }
        // Null and 2 both fall to the default branch, so they use saplogon without typing
        // credentials.
        switch (optionID)
        {
            case 0:
                StartSapByShcut(password);
                break;
            case 1:
                StartSapGui(password);
                break;
            default:
                StartSapGuiWithoutAuthorization();
                break;
        }
    }

    private void StartSapGui(string password)
    {
        // Process.Start returns at once. The SID search below polls for up to 30 seconds while
        // saplogon comes up.
        Process.Start(PathToLogon);

        var pressEnter = new KeyboardSendHotkey
        {
            Key = EmulatedKeyCode.ENTER
        };

        // .Result blocks until one of the search tasks finishes. A null result means the entry was
        // not found before the deadline.
        var systemEntry = FindUiElementBySidAsync().Result;

        if (systemEntry == null)
            throw new InvalidOperationException(Resources.SapLogon_SapWindow_NotFound);

        // The click lands at (50, 50) in the entry's client coordinates.
        systemEntry.Click(MouseClickType.LeftClick, true, 50, 50, CoordinateType.ClientCoordinates);

        // WaitForElement with option 0 waits until the client field exists, up to its default 30
        // seconds, and throws TimeoutException otherwise. Typing starts only after that.
        var waitForClientField = new WaitForElement
        {
            XPath = "/SapGuiElement[@Id = '/app/con[0]/ses[0]/wnd[0]/usr/txtRSYST-MANDT']"
        };
        // One EnterTextElement is reused. RunTypeTo rewrites its XPath and Text before each run,
        // so the fields are filled strictly in the order of the calls below.
        var enter = new EnterTextElement();
        waitForClientField.Execute(0);
        RunTypeTo(enter, "/SapGuiElement[@Id = '/app/con[0]/ses[0]/wnd[0]/usr/txtRSYST-MANDT']", Client);
        RunTypeTo(enter, "/SapGuiElement[@Id = '/app/con[0]/ses[0]/wnd[0]/usr/txtRSYST-LANGU']", Language);
        RunTypeTo(enter, "/SapGuiElement[@Id = '/app/con[0]/ses[0]/wnd[0]/usr/pwdRSYST-BCODE']", password);
        RunTypeTo(enter, "/SapGuiElement[@Id = '/app/con[0]/ses[0]/wnd[0]/usr/txtRSYST-BNAME']", User);

        // The 300 ms pause before Enter can be cut short by cancellation, which throws from Wait.
        Task.Delay(300, CancellationToken).Wait(CancellationToken);
        pressEnter.Execute(null);
        WaitLogin();
    }

    /// <summary>
    /// This path opens the system entry and waits for the logon result without typing anything.
    /// </summary>
    private void StartSapGuiWithoutAuthorization()
    {
        Process.Start(PathToLogon);

        var systemEntry = FindUiElementBySidAsync().Result;

        if (systemEntry == null)
            throw new InvalidOperationException(Resources.SapLogon_SapWindow_NotFound);

        systemEntry.Click(MouseClickType.LeftClick, true, 50, 50, CoordinateType.ClientCoordinates);

        WaitLogin();
    }

    private async Task<DesktopUIElementUIA3> FindUiElementBySidAsync()
    {
        // The five variants are the same path with different mixes of child "/" and descendant
        // "//" steps. They all run at once, so whichever matches the window's tree shape can find
        // the entry.
        string[] paths =
        {
            $"/Window[contains(@Name, 'SAP')]//List//ListItem//Text[@Name = '{SID}']",
            $"/Window[contains(@Name, 'SAP')]//List/ListItem/Text[@Name = '{SID}']",
            $"/Window[contains(@Name, 'SAP')]/List//ListItem//Text[@Name = '{SID}']",
            $"/Window[contains(@Name, 'SAP')]/List/ListItem//Text[@Name = '{SID}']",
            $"/Window[contains(@Name, 'SAP')]/List/ListItem/Text[@Name = '{SID}']",
        };

        var desktopProvider = new Core.WindowsDesktopProvider();
        // A single deadline, 30 seconds from here, is shared by every search task.
        var endTime = EndTime;
        var tasks = new List<Task<DesktopUIElementUIA3>>();
        foreach (var path in paths)
        {
            var task = Task.Run(async () =>
            {
                DesktopUIElementUIA3 uiElement = null;

                do
                {
                    // A failed lookup is treated as "not found yet" and retried.
                    try
                    {
                        uiElement = await desktopProvider.GetElementByXPathAsync(path, CancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch
                    {
                        // ignored
                    }

                    if (uiElement != null)
                    {
                        break;
                    }

                    // Tries are 300 ms apart. CheckPauseOrCancel may throw, which faults that
                    // task.
                    await Task.Delay(300);

                    CheckPauseOrCancel();
                }
                while (DateTime.UtcNow < endTime);

                return uiElement;
            });

            tasks.Add(task);
        }

        // The outer await yields the first task to finish, and the inner await yields its element.
        // A task finishes either on a match or at the deadline with null, and a faulted task
        // rethrows here.
        return await (await Task.WhenAny(tasks).ConfigureAwait(false)).ConfigureAwait(false);
    }

    private void RunTypeTo(EnterTextElement typeInto, string xpath, string text)
    {
        typeInto.XPath = xpath;
        typeInto.Text = text;

        typeInto.Execute(0);
    }

    /// <summary>
    /// ArgumentList quotes each entry as a separate argument, so a value with spaces stays whole.
    /// For example, SID "NPL" and Client "001" become -system=NPL and -client=001.
    /// </summary>
    private void StartSapByShcut(string password)
    {
        var startInfo = new ProcessStartInfo(PathToSapshcut);
        startInfo.ArgumentList.Add($"-system={SID}");
        startInfo.ArgumentList.Add($"-client={Client}");
        startInfo.ArgumentList.Add($"-user={User}");
        startInfo.ArgumentList.Add($"-password={password}");
        startInfo.ArgumentList.Add($"-language={Language}");
        Process.Start(startInfo);

        WaitLogin();
    }

    /// <summary>
    /// Checks run in list order on each pass, and the first one that reports true decides the
    /// outcome. The status bar is tried before any message window.
    /// </summary>
    private void WaitLogin()
    {
        //Waiting while activity <ElementExists or ElementExist/> become true or timeout will be reached
        //1. Sap administer layout
        var doesStatusBarExist = new ElementExists { XPath = XpathToSbar };
        //2. MessageBox `Your version is obsolete!`
        var doesElementInfoExist = new ElementExists { XPath = XpathInfo };
        //3. MessageBox `Logon Error System ID`
        var doesErrorSIDExist = new ElementExist { XPath = XpathErrorSID };
        var doesSystemMessageExist = new ElementExist { XPath = XpathSystemMessage };
        var doesSystemMessageExistWithSapWindow = new ElementExist { XPath = XpathSystemMessageWithSapWindow };
        var checks = new BR.Core.Activity[] { doesStatusBarExist, doesElementInfoExist, doesErrorSIDExist, doesSystemMessageExist, doesSystemMessageExistWithSapWindow };

        // The deadline is the later of now+20 s and EndTime, which is now+30 s, so the wait lasts
        // about 30 seconds. If nothing matches by then, the loop ends and the method returns
        // without throwing.
        var earliestEndTime = DateTime.UtcNow.AddSeconds(20);
        var endTime = EndTime < earliestEndTime ? earliestEndTime : EndTime;

        do
        {
            foreach (var check in checks)
            {
                if (TryExecuteActivity(check))
                {
                    if (check is ElementExists or ElementExist)
                    {
                        if (check == doesStatusBarExist)
                        {
                            //throw error if exists
                            var getMessageStatusBar = new GetStatusBarInfo
                            {
                                XPath = XpathToSbar,
                                MessageType = "",
                                MessageText = ""
                            };

                            // GetStatusBarInfo fills MessageType and MessageText, which start out
                            // empty.
                            getMessageStatusBar.Execute(0);

                            // SAP status bar types "E" (error) and "A" (abort) raise an exception
                            // carrying the bar's text. Any other type, such as "S" or an empty
                            // type, counts as a finished logon.
                            if (getMessageStatusBar.MessageType is not ("E" or "A"))
                            {
                                return;
                            }

                            throw new InvalidOperationException(getMessageStatusBar.MessageText);
                        }

                        if (check == doesErrorSIDExist)
                        {
                            // The error element is looked up again to use its Name as the
                            // exception message. If it has gone by now, the wait simply ends.
                            var targets = new FindDesktopElements { XPath = XpathErrorSID, Element = null };
                            targets.Execute(0);
                            if (targets.Element != null)
                            {
                                throw new InvalidOperationException(targets.Element.Name);
                            }

                            return;
                        }

                        // The obsolete-version info and a system message box come up once the
                        // logon is through, so they end the wait.
                        return;
                    }
                    else
                    {
                        return;
                    }
                }
            }
            CheckPauseOrCancel();
        }
        while (DateTime.UtcNow < endTime);
    }

    /// <summary>
    /// Any exception while running the check becomes false, so a check that cannot run counts as
    /// "not present" and polling continues. The throw in the default arm also lands in the catch
    /// and yields false.
    /// </summary>
    private bool TryExecuteActivity(BR.Core.Activity activity)
    {
        bool result;
        try
        {
            activity.Execute(0);
            result = activity switch
            {
                ElementExists ee => ee.Result,
                ElementExist em => em.Result,
                _ => throw new InvalidOperationException(),
            };
        }
        catch
        {
            result = false;
        }
        return result;
    }

    /// <summary>
    /// Options 0 and 1 get their own text. Every other value, null included, gets the option 2
    /// text.
    /// </summary>
    public override string GetRepresentation(int? optionID)
    {
        return optionID switch
        {
            0 => Resources.Logon_Representation_Option0,
            1 => Resources.Logon_Representation_Option1,
            _ => Resources.Logon_Representation_Option2,
        };
    }
}
