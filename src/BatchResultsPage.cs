/*
 * Shows the outcome of a finished batch as a two-column virtual grid with one row per report item,
 * plus a summary line and three buttons. The grid stores no cell values: its value, formatting and
 * tooltip handlers read the report field on demand, so Present must set that field and the row
 * count before rows can show. The buttons only raise the Continue, Replace and Reveal events for
 * the host. BeginReplace disables all three buttons, and a later Present sets them again from the
 * new report.
 */
using System;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Windows.Forms;

namespace BriveNix {
internal sealed class BatchResultsPage : UserControl {
	public event Action Continue;
	public event Action Replace;
	public event Action Reveal;
	private BatchReport report;
	/// <summary>
	/// In virtual mode the row count comes only from RowCount, set in Present, so the grid is empty
	/// until then.
	/// </summary>
	private readonly DataGridView table = new DataGridView{Dock=DockStyle.Fill,Margin=Padding.Empty,BorderStyle=BorderStyle.None,ReadOnly=true,VirtualMode=true,MultiSelect=false,RowHeadersVisible=false,AutoGenerateColumns=false,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=false,AllowUserToResizeColumns=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal,EnableHeadersVisualStyles=false,AccessibleName="批量处理结果"};
	private readonly Label summary=BatchToolPage.LabelFor("",10,Theme.Role.Surface);
	private readonly Button again=Theme.Button("继续处理",false,104),replace=Theme.Button("替换原图",false,104),reveal=Theme.Button("显示结果");
	/// <summary>
	/// When inFileColumn is true, the summary sits above the buttons in two rows and the bottom
	/// band is 69 rather than 54 pixels. Otherwise they share one row, with the buttons in an
	/// auto-sized right-hand column.
	/// </summary>
	public BatchResultsPage(bool inFileColumn){
		Dock=DockStyle.Fill;Margin=Padding=Padding.Empty;Tag=Theme.Role.WorkArea;
		var page=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1,Margin=Padding.Empty,Tag=Theme.Role.Surface};
		page.RowStyles.Add(new RowStyle(SizeType.Absolute,54));page.RowStyles.Add(new RowStyle(SizeType.Percent,100));page.RowStyles.Add(new RowStyle(SizeType.Absolute,inFileColumn?69:54));page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
		Controls.Add(page);
		var title=BatchToolPage.LabelFor("批量处理结果",12,Theme.Role.Surface);title.Padding=new Padding(16,0,0,0);page.Controls.Add(title,0,0);
		table.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="原文件",AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill,FillWeight=50,SortMode=DataGridViewColumnSortMode.NotSortable});
		table.Columns.Add(new DataGridViewTextBoxColumn{HeaderText="处理结果",AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill,FillWeight=50,SortMode=DataGridViewColumnSortMode.NotSortable});
		table.DefaultCellStyle.WrapMode=DataGridViewTriState.True;table.DefaultCellStyle.Padding=new Padding(10,4,10,4);table.RowTemplate.Height=57;table.ColumnHeadersHeight=36;table.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
		// Rows requested before Present, or outside the current item range, get no value.
		table.CellValueNeeded+=delegate(object sender,DataGridViewCellValueEventArgs e){if(report==null||e.RowIndex<0||e.RowIndex>=report.Items.Count)return;BatchItem item=report.Items[e.RowIndex];e.Value=e.ColumnIndex==0?Original(item):Result(item);};
		// The result column of failed items is recolored, including its selection color, so it
		// keeps that color when the row is selected. The shade depends on Theme.Dark.
		table.CellFormatting+=delegate(object sender,DataGridViewCellFormattingEventArgs e){if(report!=null&&e.ColumnIndex==1&&e.RowIndex>=0&&e.RowIndex<report.Items.Count&&report.Items[e.RowIndex].Place==BatchPlace.Failed)e.CellStyle.ForeColor=e.CellStyle.SelectionForeColor=Theme.Dark?Color.Salmon:Color.Firebrick;};
		table.CellToolTipTextNeeded+=delegate(object sender,DataGridViewCellToolTipTextNeededEventArgs e){
			// The first column shows only the file name, so its tooltip gives the full source
			// path.
			if(report!=null&&e.RowIndex>=0&&e.RowIndex<report.Items.Count)e.ToolTipText=e.ColumnIndex==0?report.Items[e.RowIndex].Source:Result(report.Items[e.RowIndex]);
		};
		page.Controls.Add(table,0,1);
		var actions=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=inFileColumn?2:1,ColumnCount=inFileColumn?1:2,Margin=Padding.Empty,Padding=new Padding(16,0,16,0)};
		actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
		if(inFileColumn)actions.RowStyles.Add(new RowStyle(SizeType.Absolute,26));else actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		actions.RowStyles.Add(new RowStyle(SizeType.Percent,100));
		actions.Controls.Add(summary,0,0);
		var buttons=new FlowLayoutPanel{AutoSize=true,WrapContents=false,Anchor=AnchorStyles.Right,Margin=Padding.Empty};
		reveal.Margin=new Padding(0,3,0,3);
		buttons.Controls.AddRange(new Control[]{again,replace,reveal});actions.Controls.Add(buttons,inFileColumn?0:1,inFileColumn?1:0);
		page.Controls.Add(actions,0,2);
		again.Click+=delegate{if(Continue!=null)Continue();};replace.Click+=delegate{if(Replace!=null)Replace();};reveal.Click+=delegate{if(Reveal!=null)Reveal();};
		ApplyPalette();
	}
	/// <summary>
	/// Returns the name, plus a second line for size and dimensions when known; e.g. 2048 bytes at
	/// 800×600 gives "2 KB  ·  800 × 600". With neither known, only the name remains.
	/// </summary>
	static string Original(BatchItem item){
		var size=item.Before==null?"":Bytes(item.Before.Length);
		if(!item.InputSize.IsEmpty)size+=(size.Length==0?"":"  ·  ")+Pixels(item.InputSize);
		return Path.GetFileName(item.Source)+(size.Length==0?"":Environment.NewLine+size);
	}
	static string Result(BatchItem item){
		var text=item.Message??"";
		if(item.After!=null){
			// Saving appears only when the output is smaller: Before 2000 and After 500 gives 1 −
			// 0.25 = 0.75, shown as 75.0% in P1 format. An equal or larger output, or an unknown
			// Before, adds nothing.
			var size=Bytes(item.After.Length);if(!item.OutputSize.IsEmpty)size+="  ·  "+Pixels(item.OutputSize);if(item.Before!=null&&item.Before.Length>item.After.Length)size+="  ·  减少 "+(1-(double)item.After.Length/item.Before.Length).ToString("P1");
			text+=Environment.NewLine+size;
		}return text;
	}
	static string Pixels(Size size){return size.Width+" × "+size.Height;}
	/// <summary>
	/// Below 1024 shows bytes, below 1 MiB shows KB, otherwise MB, with up to two decimals; e.g.
	/// 1536 gives "1.5 KB" and 3145728 gives "3 MB".
	/// </summary>
	static string Bytes(long size){return size<1024?size+" B":size<1024*1024?(size/1024.0).ToString("0.##")+" KB":(size/1048576.0).ToString("0.##")+" MB";}
	public void Present(BatchReport source,bool imageBatch,string message=null){
		// Setting RowCount and invalidating makes the grid request values for the new rows.
		// ClearSelection leaves no row highlighted at first.
		report=source;table.RowCount=source.Items.Count;table.ClearSelection();table.Invalidate();
		// The failure count comes from the report's Errors list, not from item places.
		var failed=source.Errors.Count;var left=source.Items.Count(row=>row.Place==BatchPlace.Unchanged);var replaced=source.Items.Count(row=>row.Place==BatchPlace.Replaced);
		// A caller-supplied message replaces the whole summary. Otherwise the unchanged and
		// replaced counts appear only when non-zero.
		summary.Text=message??((source.Cancelled?"已取消":"批量处理完成")+" · 输出 "+source.Files+" 个 · "+failed+" 项失败"+(left>0?" · "+left+" 项未输出":"")+(replaced>0?" · 已替换 "+replaced+" 张":""));
		// Replace shows only for image batches and is enabled only if some item can be replaced.
		// Reveal needs at least one output file and an existing directory.
		replace.Visible=imageBatch;replace.Enabled=imageBatch&&source.Items.Any(row=>row.CanReplace);reveal.Enabled=source.Files>0&&Directory.Exists(source.Directory);again.Enabled=true;ApplyPalette();
	}
	public void BeginReplace(){summary.Text="正在替换原图…";again.Enabled=replace.Enabled=reveal.Enabled=false;}
	/// <summary>
	/// Any background color change reapplies the grid's explicit colors, which don't follow the
	/// control's own.
	/// </summary>
	protected override void OnBackColorChanged(EventArgs e){base.OnBackColorChanged(e);if(table!=null)ApplyPalette();}
	/// <summary>
	/// Selected rows keep the normal text color and differ only by their Canvas background.
	/// </summary>
	private void ApplyPalette(){table.BackgroundColor=Theme.Surface;table.GridColor=Theme.Border;table.DefaultCellStyle.BackColor=Theme.Surface;table.DefaultCellStyle.ForeColor=Theme.Text;table.DefaultCellStyle.SelectionBackColor=Theme.Canvas;table.DefaultCellStyle.SelectionForeColor=Theme.Text;table.ColumnHeadersDefaultCellStyle.BackColor=Theme.Page;table.ColumnHeadersDefaultCellStyle.ForeColor=Theme.Text;}
}}
