/*
 * Builds a settings page with a category list on the left and one content section on the right,
 * chosen from account, general, shortcut and reset sections. It stores no settings itself: user
 * actions are raised as events, and the host pushes state back through the Show/Set methods. Two
 * guard flags tell programmatic updates apart from user edits, so pushing state in does not echo
 * back out as change events. The constructor must build all sections before SelectCategory runs,
 * because SelectCategory sizes the host row from the chosen section's row heights.
 */
using System;
using System.Linq;
using System.Windows.Forms;
namespace BriveNix{internal sealed class SettingsPage:UserControl{readonly TableLayoutPanel[] sections;private readonly Button[] categoryButtons=new Button[CategoryNames.Length];readonly TableLayoutPanel details=Column();readonly Panel sectionHost=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};readonly Label sectionTitle=BatchToolPage.LabelFor("",14,Theme.Role.Surface);readonly Button light=Theme.Button("浅色",false,102,true),dark=Theme.Button("深色",false,102,true),system=Theme.Button("跟随系统",false,110,true),restore=Theme.Button("恢复默认",false,112,false),editShortcut=Theme.Button("修改快捷键",false,112,false);readonly Label shortcutText=BatchToolPage.LabelFor("",10,Theme.Role.Surface),shortcutStatus=BatchToolPage.LabelFor("",9,Theme.Role.Note);readonly Button[] closeChoices=new[]{Theme.Button("每次询问",false,0,true),Theme.Button("最小化到后台",false,0,true),Theme.Button("退出工作台",false,0,true)};readonly Label result=BatchToolPage.LabelFor("",9,Theme.Role.Note);readonly ThemeCheckBox startup=new ThemeCheckBox("开机自启动");readonly CheckBox startupShow=new CheckBox{Text="显示客户端主界面",AutoSize=true,AccessibleName="显示客户端主界面"},startupHide=new CheckBox{Text="隐藏客户端主界面",AutoSize=true,AccessibleName="隐藏客户端主界面"};readonly Button checkUpdate=Theme.Button("检查新版本",false,120,false),installUpdate=Theme.Button("下载更新",true,132,false),adminUpdate=Theme.Button("更新版本",true,108,false);readonly ThemeCheckBox autoUpdate=new ThemeCheckBox("自动更新");readonly Label autoUpdateNote=BatchToolPage.LabelFor("",9,Theme.Role.Note);readonly ThemeCheckBox autoLogin=new ThemeCheckBox("自动登录");readonly ComboBox updateChannel=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=150};readonly ComboBox updateVersions=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=190,AccessibleName="选择版本号"};readonly Label updateStatus=BatchToolPage.LabelFor("",9.5f,Theme.Role.Note);readonly TextBox username=new TextBox{MaxLength=32,AccessibleName="姓名"},password=new TextBox{MaxLength=128,UseSystemPasswordChar=true,AccessibleName="密码"};readonly Button signIn=Theme.Button("登录",true,104,false),activateAccount=Theme.Button("账号激活",false,104,false);readonly ThemeCheckBox rememberCredentials=new ThemeCheckBox("记住密码");readonly Button signOut=Theme.Button("退出登录",false,112,false),manageAccounts=Theme.Button("用户管理",false,112,false);readonly Label accountStatus=BatchToolPage.LabelFor("",10,Theme.Role.Note);readonly TextBox updateNotes=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,Margin=Padding.Empty,Tag=Theme.Role.Canvas,AccessibleName="版本更新说明"};
/// <summary>
/// activeCategory starts at -1 so the first SelectCategory has no previous section to hide or
/// un-highlight. When accountTools is false, only the account category can be shown.
/// </summary>
bool accountTools=true;int activeCategory=-1;public event Action<Appearance>AppearanceSelected;public event Action RestoreRequested,EditShortcutRequested;public event Action<WindowCloseAction>CloseActionSelected;public event Action<bool>StartupChanged,StartupVisibilityChanged,RememberCredentialsChanged;public event Action UpdateCheckRequested,UpdateActionRequested;public event Action<bool>AutoUpdateChanged,AutoLoginChanged;public event Action<string>UpdateChannelChanged;public event Action<string,string>LoginRequested;public event Action ActivationRequested,ForgetCredentialsRequested,LogoutRequested,AdministrationRequested;public SettingsPage(){var primarySignIn=signIn as WorkspaceActionButton;if(primarySignIn!=null)primarySignIn.SolidPrimary=true;var primaryActivate=activateAccount as WorkspaceActionButton;if(primaryActivate!=null)primaryActivate.SolidPrimary=true;Theme.RefreshButton(signIn);Theme.RefreshButton(activateAccount);Dock=DockStyle.Fill;Margin=Padding.Empty;Tag=Theme.Role.Surface;var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1,Margin=Padding.Empty,Tag=Theme.Role.Surface};layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,165));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,1));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.Controls.Add(BuildCategories(),0,0);layout.Controls.Add(new WorkspaceDivider(true),1,0);layout.Controls.Add(BuildContent(),2,0);Controls.Add(layout);
// Every section is added to sectionHost hidden, and SelectCategory shows one at a time. The
// close-choice loop copies the index into option on each pass, so each button raises its own
// WindowCloseAction; button order must match the enum's order. The sign-in handler clears the
// password box before raising LoginRequested, so the field is empty afterwards unless
// RestoreLoginPassword refills it. Unchecking remember-credentials turns off auto-login, clears
// the password and asks for saved credentials to be forgotten. Checking auto-login forces
// remember-credentials on. Both handlers also run on programmatic changes.
updateChannel.Items.Add("正式版");updateChannel.Items.Add("测试版");updateChannel.SelectedIndex=0;adminUpdate.Click+=delegate{if(UpdateActionRequested!=null)UpdateActionRequested();};updateChannel.SelectedIndexChanged+=delegate{if(!showingUpdateSettings&&UpdateChannelChanged!=null)UpdateChannelChanged(updateChannel.SelectedIndex==1?"test":"stable");};sections=new[]{BuildAccount(),BuildGeneral(),BuildShortcuts(),BuildReset()};foreach(var section in sections){section.Visible=false;sectionHost.Controls.Add(section);}SelectCategory(SettingsCategory.General);light.Click+=delegate{SelectAppearance(Appearance.Light);};dark.Click+=delegate{SelectAppearance(Appearance.Dark);};system.Click+=delegate{SelectAppearance(Appearance.System);};restore.Click+=delegate{if(RestoreRequested!=null)RestoreRequested();};editShortcut.Click+=delegate{if(EditShortcutRequested!=null)EditShortcutRequested();};startup.CheckedChanged+=delegate{if(!showingStartupSetting&&StartupChanged!=null)StartupChanged(startup.Checked);};startupShow.CheckedChanged+=delegate{if(showingStartupSetting||!startupShow.Checked)return;showingStartupSetting=true;startupHide.Checked=false;showingStartupSetting=false;if(StartupVisibilityChanged!=null)StartupVisibilityChanged(true);};startupHide.CheckedChanged+=delegate{if(showingStartupSetting||!startupHide.Checked)return;showingStartupSetting=true;startupShow.Checked=false;showingStartupSetting=false;if(StartupVisibilityChanged!=null)StartupVisibilityChanged(false);};checkUpdate.Click+=delegate{if(UpdateCheckRequested!=null)UpdateCheckRequested();};installUpdate.Click+=delegate{if(UpdateActionRequested!=null)UpdateActionRequested();};signIn.Click+=delegate{var secret=password.Text;password.Clear();if(LoginRequested!=null)LoginRequested(username.Text,secret);};activateAccount.Click+=delegate{if(ActivationRequested!=null)ActivationRequested();};rememberCredentials.CheckedChanged+=delegate{if(!rememberCredentials.Checked)SetAutoLogin(false);if(!rememberCredentials.Checked){password.Clear();if(ForgetCredentialsRequested!=null)ForgetCredentialsRequested();}if(RememberCredentialsChanged!=null)RememberCredentialsChanged(rememberCredentials.Checked);};signOut.Click+=delegate{if(LogoutRequested!=null)LogoutRequested();};manageAccounts.Click+=delegate{if(AdministrationRequested!=null)AdministrationRequested();};password.KeyDown+=delegate(object sender,KeyEventArgs args){if(args.KeyCode!=Keys.Return)return;args.SuppressKeyPress=true;signIn.PerformClick();};autoUpdate.CheckedChanged+=delegate{if(!showingUpdateSettings&&AutoUpdateChanged!=null)AutoUpdateChanged(autoUpdate.Checked);};autoLogin.CheckedChanged+=delegate{if(autoLogin.Checked&&!rememberCredentials.Checked)rememberCredentials.Checked=true;if(!showingUpdateSettings&&AutoLoginChanged!=null)AutoLoginChanged(autoLogin.Checked);};for(int i=0;i<closeChoices.Length;i++){var option=(WindowCloseAction)i;closeChoices[i].Click+=delegate{if(CloseActionSelected!=null)CloseActionSelected(option);};}}
/// <summary>
/// The texts are both button captions and section titles, and the array length sizes
/// categoryButtons.
/// </summary>
static readonly string[] CategoryNames={"用户信息","基本设置","快捷键","恢复默认"};
/// <summary>
/// Each category gets a fixed 40-pixel row. A final percent row takes the leftover height, which
/// keeps the buttons packed at the top.
/// </summary>
Control BuildCategories(){var layout=Column();layout.Padding=new Padding(13,18,13,12);for(int i=0;i<CategoryNames.Length;i++){var category=(SettingsCategory)i;var button=new WorkspaceMenuButton(CategoryNames[i],null,true){Dock=DockStyle.Fill,Margin=new Padding(0,0,0,5)};button.Click+=delegate{SelectCategory(category);};categoryButtons[i]=button;AddRow(layout,button,40);}layout.RowCount++;layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));return layout;}
/// <summary>
/// The details column is capped at 620 pixels scaled by DPI, or the slot width if that is smaller.
/// At 144 DPI the cap is 620*144/96 = 930. It is set once here and again on every slot resize. The
/// host row starts at 1 pixel and is resized by SelectCategory.
/// </summary>
Control BuildContent(){var layout=Column();layout.Padding=new Padding(24,15,24,16);AddRow(layout,sectionTitle,38);AddRow(layout,new WorkspaceDivider(false),1);var slot=new Panel{Dock=DockStyle.Fill,Margin=new Padding(0,15,0,0)};details.Dock=DockStyle.Left;AddRow(details,sectionHost,1);AddRow(details,result,35);details.RowCount++;details.RowStyles.Add(new RowStyle(SizeType.Percent,100));slot.Controls.Add(details);slot.SizeChanged+=delegate{details.Width=Math.Min(slot.ClientSize.Width,620*DisplayDpi.Of(this)/96);};var row=layout.RowCount++;layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.Controls.Add(slot,0,row);details.Width=Math.Min(slot.ClientSize.Width,620*DisplayDpi.Of(this)/96);return layout;}
/// <summary>
/// Re-selecting the active category returns early, so the result text is only cleared on a real
/// switch. The host row height is the sum of the section's absolute row heights; for the shortcut
/// section that is 42+43 = 85. Layout is suspended so the hide, resize and show steps are laid out
/// once.
/// </summary>
internal void SelectCategory(SettingsCategory category){if(!accountTools&&category!=SettingsCategory.AccountInfo)category=SettingsCategory.AccountInfo;int index=(int)category;if(index==activeCategory)return;details.SuspendLayout();if(activeCategory>=0){sections[activeCategory].Hide();Theme.SetPrimary(categoryButtons[activeCategory],false);}activeCategory=index;sectionTitle.Text=category==SettingsCategory.Reset?"恢复默认设置":CategoryNames[index];details.RowStyles[0].Height=sections[index].RowStyles.Cast<RowStyle>().Sum(style=>style.Height);sections[index].Show();sections[index].BringToFront();Theme.SetPrimary(categoryButtons[index],true);result.Text="";details.ResumeLayout(true);}
/// <summary>
/// The show and hide checkboxes share one two-column row at 50% each. They act as a pair through
/// the handlers in the constructor.
/// </summary>
TableLayoutPanel BuildGeneral(){var layout=Column();startup.Anchor=AnchorStyles.Left;startup.Margin=Padding.Empty;AddRow(layout,startup,30);var visible=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=new Padding(0,0,0,4),ColumnCount=2,RowCount=1};visible.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));visible.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));visible.RowStyles.Add(new RowStyle(SizeType.Percent,100));startupShow.Anchor=AnchorStyles.Left;startupHide.Anchor=AnchorStyles.Left;visible.Controls.Add(startupShow,0,0);visible.Controls.Add(startupHide,1,0);AddRow(layout,visible,32);AddRow(layout,new WorkspaceDivider(false),17);AddRow(layout,BatchToolPage.LabelFor("外观",10,Theme.Role.Surface),24);AddRow(layout,SettingsChoices(new[]{light,dark,system}),48);AddRow(layout,BatchToolPage.LabelFor("关闭窗口时",10,Theme.Role.Surface),24);AddRow(layout,SettingsChoices(closeChoices),48);AddRow(layout,BatchToolPage.LabelFor("最小化到后台后，正在处理的任务会继续运行。",9,Theme.Role.Note),28);return layout;}
/// <summary>
/// The label column is fixed at 94 pixels, the shortcut text stretches, and the edit button column
/// auto-sizes to fit the button.
/// </summary>
TableLayoutPanel BuildShortcuts(){var layout=Column();var row=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1,Margin=Padding.Empty};row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,94));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));row.RowStyles.Add(new RowStyle(SizeType.Percent,100));row.Controls.Add(BatchToolPage.LabelFor("唤醒窗口",10,Theme.Role.Surface),0,0);row.Controls.Add(shortcutText,1,0);editShortcut.Anchor=AnchorStyles.Right;editShortcut.Margin=Padding.Empty;row.Controls.Add(editShortcut,2,0);AddRow(layout,row,42);AddRow(layout,shortcutStatus,43);return layout;}
/// <summary>
/// The restore button sits in a plain Panel, so it keeps its own size instead of filling the row.
/// </summary>
TableLayoutPanel BuildReset(){var layout=Column();AddRow(layout,BatchToolPage.LabelFor("还原外观、开机自启动、窗口选项、工具参数和输出文件夹。",10,Theme.Role.Note),32);var buttonRow=new Panel{Dock=DockStyle.Fill,Margin=new Padding(0,6,0,0)};restore.Margin=Padding.Empty;buttonRow.Controls.Add(restore);AddRow(layout,buttonRow,47);return layout;}TableLayoutPanel loginFields;Panel loginWrap;Label signedInName;
/// <summary>
/// showingUpdateSettings suppresses the update-channel, auto-update and auto-login events, and
/// showingStartupSetting suppresses the startup events. Each is set while code, not the user,
/// changes a control.
/// </summary>
bool showingUpdateSettings,showingStartupSetting;
/// <summary>
/// Row indexes here are relied on by ShowAccount: 0 is identity/login (180), 5 is the standard
/// update row, and 6 to 8 are the admin row, auto-update checkbox and its note. The identity panel
/// holds both the signed-in name and the login form, and ShowAccount shows one or the other. The
/// admin update row starts hidden with zero height.
/// </summary>
TableLayoutPanel BuildAccount(){var layout=Column();var identityRow=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};signedInName=BatchToolPage.LabelFor("",13,Theme.Role.Surface);signedInName.AutoSize=false;signedInName.Dock=DockStyle.Top;signedInName.Height=58;signedInName.TextAlign=System.Drawing.ContentAlignment.MiddleLeft;identityRow.Controls.Add(signedInName);loginFields=Column();loginFields.Width=390;loginFields.Height=174;AddRow(loginFields,BatchToolPage.LabelFor("姓名",10,Theme.Role.Surface),26);username.Dock=DockStyle.Fill;username.Margin=Padding.Empty;username.BorderStyle=BorderStyle.Fixed3D;username.TextAlign=HorizontalAlignment.Left;AddRow(loginFields,username,30);AddRow(loginFields,BatchToolPage.LabelFor("密码",10,Theme.Role.Surface),26);password.Dock=DockStyle.Fill;password.Margin=Padding.Empty;password.BorderStyle=BorderStyle.Fixed3D;password.TextAlign=HorizontalAlignment.Left;AddRow(loginFields,password,30);rememberCredentials.Dock=DockStyle.Fill;rememberCredentials.Margin=Padding.Empty;AddRow(loginFields,rememberCredentials,32);autoLogin.Dock=DockStyle.Fill;autoLogin.Margin=Padding.Empty;AddRow(loginFields,autoLogin,30);loginWrap=new Panel{Width=400,Height=180,Dock=DockStyle.Top,Margin=Padding.Empty};loginFields.Dock=DockStyle.Fill;loginWrap.Controls.Add(loginFields);identityRow.Controls.Add(loginWrap);AddRow(layout,identityRow,180);var buttonRow=new FlowLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,WrapContents=false};foreach(var action in new[]{signIn,activateAccount,manageAccounts,signOut}){action.Margin=new Padding(0,4,8,0);buttonRow.Controls.Add(action);}AddRow(layout,buttonRow,47);AddRow(layout,accountStatus,49);AddRow(layout,new WorkspaceDivider(false),13);AddRow(layout,BatchToolPage.LabelFor("PRITERIA    v"+UpdateRelease.DisplayVersion+(Workbench.LocalTest?" 测试版":""),11,Theme.Role.Surface),30);standardUpdateRow=new FlowLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,WrapContents=false};checkUpdate.Margin=new Padding(0,4,8,0);installUpdate.Margin=new Padding(0,4,0,0);standardUpdateRow.Controls.Add(checkUpdate);standardUpdateRow.Controls.Add(installUpdate);AddRow(layout,standardUpdateRow,45);adminUpdateRow=new FlowLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,WrapContents=false,Visible=false};updateChannel.Width=130;updateChannel.Margin=new Padding(0,2,8,0);updateVersions.Margin=new Padding(0,2,8,0);adminUpdate.Margin=new Padding(0,2,0,0);adminUpdateRow.Controls.Add(updateChannel);adminUpdateRow.Controls.Add(updateVersions);adminUpdateRow.Controls.Add(adminUpdate);AddRow(layout,adminUpdateRow,0);autoUpdate.Anchor=AnchorStyles.Left;autoUpdate.Margin=Padding.Empty;AddRow(layout,autoUpdate,0);autoUpdateNote.Margin=Padding.Empty;AddRow(layout,autoUpdateNote,24);AddRow(layout,updateStatus,53);AddRow(layout,updateNotes,92);return layout;}
FlowLayoutPanel adminUpdateRow,standardUpdateRow;
public string AccountMessage{get{return accountStatus.Text;}}
public bool RememberCredentials{get{return rememberCredentials.Checked;}}
public bool AutoLogin{get{return autoLogin.Checked;}}
public string LoginUsername{get{return username.Text;}}
public string LoginPassword{get{return password.Text;}}
/// <summary>
/// Any index other than 1, including -1 for no selection, maps to "stable".
/// </summary>
public string SelectedUpdateChannel{get{return updateChannel.SelectedIndex==1?"test":"stable";}}
public Version SelectedUpdateVersion{get{var text=updateVersions.SelectedItem as string;if(string.IsNullOrEmpty(text)||!text.StartsWith("v",StringComparison.Ordinal))return null;var parts=text.Substring(1).Split('.');int major,minor;if(parts.Length!=2||!int.TryParse(parts[0],out major)||!int.TryParse(parts[1],out minor))return null;return new Version(major,minor,0,0);}}
/// <summary>
/// Remember-credentials is checked only when a secret was supplied. Auto-login is only kept on when
/// remember-credentials ended up checked. Setting that checkbox can run its handler, which clears
/// the password and raises the forget event when it turns off.
/// </summary>
public void ShowSavedCredentials(string name,string secret,bool loginAutomatically){username.Text=name??"";password.Text=secret??"";rememberCredentials.Checked=!string.IsNullOrEmpty(secret);SetAutoLogin(loginAutomatically&&rememberCredentials.Checked);}
/// <summary>
/// The flag is saved and restored rather than cleared, so a caller that already set it keeps it
/// set. The checkbox handler's own AutoLoginChanged is suppressed while the flag is set. The event
/// is then raised once here, only if the flag was clear on entry.
/// </summary>
void SetAutoLogin(bool enabled){bool wasShowingSettings=showingUpdateSettings;showingUpdateSettings=true;try{autoLogin.Checked=enabled;if(enabled)rememberCredentials.Checked=true;}finally{showingUpdateSettings=wasShowingSettings;}if(!wasShowingSettings&&AutoLoginChanged!=null)AutoLoginChanged(enabled);}
/// <summary>
/// The flag keeps this programmatic selection from raising UpdateChannelChanged. Hiding the parent
/// also hides the version list and admin update button that share its row.
/// </summary>
public void SetUpdateChannel(string channel,bool administrator){showingUpdateSettings=true;try{updateChannel.SelectedIndex=administrator&&channel=="test"?1:0;}finally{showingUpdateSettings=false;}updateChannel.Visible=administrator;if(updateChannel.Parent!=null)updateChannel.Parent.Visible=administrator;}
/// <summary>
/// Without remember-credentials the field is always emptied, whatever secret is passed.
/// </summary>
public void RestoreLoginPassword(string secret){password.Text=rememberCredentials.Checked?(secret??""):"";}
/// <summary>
/// The first category button (account) stays enabled. Turning tools off while another category is
/// active jumps back to the account section.
/// </summary>
public void SetAccountTools(bool enabled){accountTools=enabled;for(int i=1;i<categoryButtons.Length;i++)categoryButtons[i].Enabled=enabled;categoryButtons[0].Enabled=true;if(!enabled&&activeCategory>0)SelectCategory(SettingsCategory.AccountInfo);}
/// <summary>
/// Any non-null account, even an empty string, counts as signed in, and it shrinks the identity row
/// from 180 to 60. Admin update rows 6 to 8 are zeroed, and row 5 is zeroed in local-test mode. The
/// host height is recomputed only while the account section is showing, because SelectCategory
/// recomputes it on the next switch. The install button stays visible only if an earlier
/// ShowUpdateState gave it non-empty text.
/// </summary>
public void ShowAccount(string account,string status,bool busy,bool verified,bool administrator){bool loggedIn=account!=null;var accountRows=sections[0];accountRows.RowStyles[0].Height=loggedIn?60:180;loginWrap.Visible=!loggedIn;loginFields.Visible=!loggedIn;signedInName.Visible=loggedIn;signedInName.Text=account??"";signIn.Visible=username.Enabled=password.Enabled=!loggedIn;signIn.Enabled=loginFields.Enabled=!busy;signIn.Text=busy?"正在验证…":"登录";activateAccount.Visible=!loggedIn&&!Workbench.LocalTest;activateAccount.Enabled=!busy;signOut.Visible=loggedIn&&!Workbench.LocalTest;signOut.Enabled=!busy;manageAccounts.Visible=loggedIn&&administrator;manageAccounts.Enabled=verified&&!busy;adminUpdateRow.Visible=false;checkUpdate.Visible=!Workbench.LocalTest;installUpdate.Visible=!string.IsNullOrEmpty(installUpdate.Text);standardUpdateRow.Visible=!Workbench.LocalTest;autoUpdate.Visible=false;autoUpdateNote.Visible=false;accountRows.RowStyles[5].Height=Workbench.LocalTest?0:45;accountRows.RowStyles[6].Height=0;accountRows.RowStyles[7].Height=0;accountRows.RowStyles[8].Height=0;updateChannel.Visible=false;if(activeCategory==0)details.RowStyles[0].Height=accountRows.RowStyles.Cast<RowStyle>().Sum(style=>style.Height);accountStatus.Text=status;}
/// <summary>
/// Holding the flag across SetAutoLogin means wasShowingSettings is true inside it, so no
/// AutoLoginChanged is raised at all.
/// </summary>
public void SetAutoLoginPreference(bool enabled){showingUpdateSettings=true;try{SetAutoLogin(enabled);}finally{showingUpdateSettings=false;}}
public void SetSelectedUpdateChannel(string channel){showingUpdateSettings=true;try{updateChannel.SelectedIndex=channel=="test"?1:0;}finally{showingUpdateSettings=false;}}
/// <summary>
/// If the preferred version is in the list, its label is selected; otherwise the first item is, and
/// -1 is used when the list is empty. For example, with items v1.2 and v1.3 and preferred 1.4,
/// index 0 is chosen. BeginUpdate/EndUpdate batch the redraw.
/// </summary>
public void SetAvailableVersions(System.Collections.Generic.IEnumerable<Version> versions,Version preferred){updateVersions.BeginUpdate();try{updateVersions.Items.Clear();foreach(var version in versions)updateVersions.Items.Add(UpdateRelease.FormatVersionLabel(version));var label=preferred==null?null:UpdateRelease.FormatVersionLabel(preferred);var selected=label==null?-1:updateVersions.Items.IndexOf(label);updateVersions.SelectedIndex=selected>=0?selected:updateVersions.Items.Count>0?0:-1;}finally{updateVersions.EndUpdate();}}
/// <summary>
/// Holding the flag keeps this update from raising AutoUpdateChanged.
/// </summary>
public void ShowAutoUpdate(bool enabled){showingUpdateSettings=true;try{autoUpdate.Checked=enabled;}finally{showingUpdateSettings=false;}}
/// <summary>
/// Holding the flag stops the startup events and the show/hide exclusion handlers from firing. The
/// pair is enabled only when startup is both available and on.
/// </summary>
public void ShowStartup(bool enabled,bool available,bool showMain){showingStartupSetting=true;try{startup.Checked=enabled;startup.Enabled=available;startupShow.Checked=showMain;startupHide.Checked=!showMain;startupShow.Enabled=startupHide.Enabled=available&&enabled;}finally{showingStartupSetting=false;}}
/// <summary>
/// The notes box hides when notes are null or empty. A null action hides the install button, and an
/// empty string keeps it visible with no text. busy disables all three update buttons.
/// </summary>
public void ShowUpdateState(string status,string notes,string action,bool busy){updateStatus.Text=status;updateNotes.Text=notes;updateNotes.Visible=!string.IsNullOrEmpty(notes);installUpdate.Text=action??"";installUpdate.Visible=!adminUpdateRow.Visible&&action!=null;installUpdate.Enabled=!busy;checkUpdate.Enabled=!busy;adminUpdate.Enabled=!busy;}
/// <summary>
/// All sections and column layouts start as one 100%-width column, with rows added by AddRow.
/// </summary>
static TableLayoutPanel Column(){var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,Margin=Padding.Empty};layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));return layout;}
/// <summary>
/// The row index is read before RowCount is incremented, so each call appends exactly one
/// fixed-height row below the previous ones.
/// </summary>
static void AddRow(TableLayoutPanel panel,Control control,int height){int row=panel.RowCount++;panel.RowStyles.Add(new RowStyle(SizeType.Absolute,height));panel.Controls.Add(control,0,row);}
/// <summary>
/// Options go in even columns with 10-pixel gaps between them. For three options the columns are
/// 33.3%, 10, 33.3%, 10, 33.3%, with buttons at columns 0, 2 and 4. ColumnCount is fixed at 5,
/// which fits three options.
/// </summary>
static Control SettingsChoices(Button[] options){var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=5,RowCount=1,Margin=Padding.Empty};layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));for(int i=0;i<options.Length;i++){layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/options.Length));if(i<options.Length-1)layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,10));options[i].Dock=DockStyle.Fill;options[i].Margin=new Padding(0,4,0,4);layout.Controls.Add(options[i],i*2,0);}return layout;}
/// <summary>
/// The close choice whose index equals the action's enum value is highlighted, and all others are
/// cleared.
/// </summary>
public void ShowWindowSettings(Keys shortcut,bool available,WindowCloseAction action){shortcutText.Text=WakeShortcut.Display(shortcut);shortcutStatus.Text=available?"可从其他应用唤醒工作台，后台运行时也可点击系统托盘图标。":"快捷键不可用，可能已被其他应用占用。可修改快捷键，或从系统托盘打开。";for(int i=0;i<closeChoices.Length;i++)Theme.SetPrimary(closeChoices[i],i==(int)action);}
/// <summary>
/// The highlight is updated before the event is raised, so the page reflects the choice even if the
/// host does nothing.
/// </summary>
void SelectAppearance(Appearance appearance){ShowSelected(appearance);if(AppearanceSelected!=null)AppearanceSelected(appearance);}
public void ShowResult(string text){result.Text=text;}
/// <summary>
/// Exactly one of the three appearance buttons is marked primary, or none if the value matches none
/// of them.
/// </summary>
public void ShowSelected(Appearance appearance){Theme.SetPrimary(light,appearance==Appearance.Light);Theme.SetPrimary(dark,appearance==Appearance.Dark);Theme.SetPrimary(system,appearance==Appearance.System);}}}
