/*
 * Shows a settings window that stores the dental management software type and database folder in
 * the registry, and reads appointments for a date range from either of two supported systems into
 * a DataTable the caller supplies. Save writes both values under a LocalMachine key. loadPath
 * reads them back when the window is shown and again at the start of every GetAppointments call,
 * so stored settings replace whatever the controls hold. GetAppointments then hands off by type to
 * a binary-file reader or a Jet OLE DB reader. Both readers append PatientName, ApptStartDateTime,
 * ApptEndDateTime and Operatory values, and on failure return false with a message in LastError.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace GCal_for_Dentrix
{
	public class DB : Form
	{
		private System.ComponentModel.IContainer components;
		private ComboBox dmsType;
		private GroupBox groupBox2;
		private Button cancelBtn;
		private Button saveBtn;
		private FolderBrowserDialog folderBrowserDialog1;
		private TextBox dbPath;
		private Button browseBtn;
		private GroupBox groupBox1;
		
		/// <summary>
		/// Cleared at the start of each GetAppointments call; holds the text read through LastError
		/// after a reader returns false.
		/// </summary>
		string _lastError="";
		
		public DB()
		{
			InitializeComponent();
		}
		
		void BrowseBtnClick(object sender, EventArgs e)
		{
			if (folderBrowserDialog1.ShowDialog()==DialogResult.OK){
				dbPath.Text = folderBrowserDialog1.SelectedPath;
			}
		}
		
		void CancelBtnClick(object sender, EventArgs e)
		{
			Close();
		}
		
		void SaveBtnClick(object sender, EventArgs e)
		{
			// The combo box is a drop-down list, so its text is one of the two supported type
			// names or the placeholder item, which is rejected here.
			if (dmsType.Text!="Dentrix" && dmsType.Text!="Abeldent"){
				MessageBox.Show("Please select a DMS Type","Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
				return;
			}

			// dbPath is read-only, so it stays empty until Browse or loadPath fills it.
			if (dbPath.Text==""){			
				MessageBox.Show("Plese set the DMS Path","Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
				return;
			}

			try{
				// CreateSubKey opens the key or creates it; any failure here is shown and the
				// window stays open.
				RegistryKey rk = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Dallelor\DMS To GCal");
				rk.SetValue("PATH",dbPath.Text);
				rk.SetValue("DMSType",dmsType.Text);
				rk.Close();
				Close();
			}
			catch(Exception ex){
				MessageBox.Show("Cannot save\n" + ex.ToString() );
			}				
		}

		void DBShown(object sender, EventArgs e)
		{
			loadPath();
		}
		
		/// <summary>
		/// Stored values come first: if the LocalMachine key holds a path, that path and the type
		/// are loaded and the method returns. Only when no path is stored and the type is the first
		/// supported one does it fall back to that software's own per-user path value. It returns
		/// true on every branch.
		/// </summary>
		bool loadPath()
		{
			RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\Dallelor\DMS To GCal");
			if (rk!=null){
				if (rk.GetValue("DMSType")!=null){
				   dmsType.Text = rk.GetValue("DMSType").ToString();
				}
				if (rk.GetValue("PATH")!=null){
                   dbPath.Text = rk.GetValue("PATH").ToString();
                   rk.Close();
                   return true;
				}
				rk.Close();
            }
            
			if (dmsType.Text=="Dentrix"){
				rk = Registry.CurrentUser.OpenSubKey(@"Software\Dentrix Dental Systems, Inc.\Dentrix\General");
				if (rk!=null){
                    if (rk.GetValue("PATH")!=null){
                      dbPath.Text = rk.GetValue("PATH").ToString();
                    }
                    rk.Close();
				}
                return true;
            }			
			return true;
		}
		
		/// <summary>
		/// localAppts must already have the four columns the readers fill; rows are only appended,
		/// never cleared.
		/// </summary>
		public bool GetAppointments(DateTime startDate, DateTime endDate, ref DataTable localAppts)
		{
			_lastError = "";
			
			loadPath();
			
			switch (dmsType.Text){
				case "Dentrix":
				   return GetDentrixAppointments(startDate, endDate, ref localAppts);
				
				case "Abeldent":
				  return GetAbelAppointments(startDate, endDate, ref localAppts);
				
			}
			
			// Reached when the stored type is the placeholder or no type was stored.
			_lastError = "No DMS Selected. Check DB Settings.";
            return false;
		}
		
		bool GetDentrixAppointments(DateTime startDate, DateTime endDate, ref DataTable localAppts)
		{
    		// GetTempFileName creates an empty file, so every failure path deletes it; the reader
    		// works on this copy, and the live appt.dat is opened only by the copy step.
    		string fname = Path.GetTempFileName();
    		try{
		        File.Copy(dbPath.Text + @"\appt.dat",fname,true);
		    }catch(Exception){
		 	    _lastError = "Cannot Find Database. Check DMS Settings.";
		 	    File.Delete(fname);
		 	    return false;
		    }
			
			BinaryReader r = null;
			int apptID, apptLen;
			DateTime userDate, apptStart, apptEnd;
			string pName, zone;
			char[] cdata;
			
			try{                
			   r = new BinaryReader(
			   new FileStream(fname,FileMode.Open, FileAccess.Read, FileShare.ReadWrite),System.Text.Encoding.ASCII);
			
			   // After the header skipped here, records have a fixed size: the reads below take
			   // 4+4+1+4+1+5+1+32+4+2+93+1+1+1+132 = 286 bytes each.
			   r.ReadBytes(2862); //start of records

			   // PeekChar returns -1 at end of file; a trailing piece shorter than a full record
			   // makes a read throw, which is handled by the outer catch.
			   while(r.PeekChar()!=-1){
			      apptID = r.ReadInt32();			
			      userDate = new DateTime(1700,2,28);
			      // The date is a day count from 1700-02-28; for example, a stored 10 gives
			      // 1700-03-10.
			      userDate = userDate.AddDays(r.ReadInt32());
			      r.ReadByte();
			      cdata = r.ReadChars(4);
			      zone = new string(cdata);
			      // Fixed-width text fields are padded with NULs, and indexOfEOS cuts each one at
			      // the first NUL.
			      zone = zone.Substring(0,indexOfEOS(zone));
			      r.ReadByte();
			      r.ReadChars(5);
			      r.ReadByte();
			      cdata = r.ReadChars(32);
			      pName = new string(cdata);
			      pName = pName.Substring(0,indexOfEOS(pName));
			      r.ReadInt32();
			      apptLen = r.ReadInt16();
			      r.ReadBytes(93);
			      int _h = r.ReadByte();
			      int _m = r.ReadByte();
			      r.ReadByte();
			      r.ReadBytes(132);
			      
			      // Records with an ID below 1 are skipped, and the range test compares dates
			      // only, so both ends of the range are inclusive.
			      if (apptID>=1 && userDate.Date>=startDate.Date && userDate.Date<=endDate.Date){
				      try{
				         // The hour and minute bytes are joined onto the formatted date and parsed
				         // again; an impossible time such as hour 25 throws, and the inner catch
				         // drops only that record.
				         apptStart = DateTime.Parse(userDate.ToString("MMMM dd, yyyy") + " " + _h.ToString() + ":" + _m.ToString());
				         apptEnd = apptStart.AddMinutes(apptLen);
				         DataRow x = localAppts.NewRow();
					     x["PatientName"] = pName;
					     x["ApptStartDateTime"] = apptStart;
					     x["ApptEndDateTime"] =  apptEnd ;
					     x["Operatory"] = zone;
					     localAppts.Rows.Add(x);
				      }catch(Exception){
				      }
			      }
			   }
			   r.Close();
			   File.Delete(fname);
			}catch(Exception){
				_lastError = "Unknown Error 0x0002";
				if (r!=null) r.Close();
				File.Delete(fname);
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Runs three queries on one Jet connection: the unit length, the chair names, then
		/// appointments joined to patients. Each failure closes the connection and returns false
		/// with its own LastError text.
		/// </summary>
		bool GetAbelAppointments(DateTime startDate, DateTime endDate, ref DataTable localAppts)
		{
			string dbName = dbPath.Text + @"\abel.mdb";
			OleDbCommand cmd;
			OleDbDataReader rdr;
			OleDbConnection cn;
			DataTable chairs;
			int units = 10;
			
			// The query uses strict > and <, so moving each end out by a day keeps both ends
			// inclusive for date-only values; for example, Dec 10 to Dec 17 becomes adate > 12/09
			// and adate < 12/18.
			startDate = startDate.AddDays(-1);
			endDate = endDate.AddDays(1);
			
			chairs = new DataTable();
	        chairs.Columns.Add("Chair",typeof(string));
		    chairs.Columns.Add("Name",typeof(string));
			
			if (!File.Exists(dbName)){
			   _lastError = "Cannot find Abel.mdb in DMS Path";
			   return false;
			}
			
			try{
			  cn=new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source="+dbName);			
  			  cn.Open();
  			}catch(Exception){
 			  _lastError = "Cannot connect to Abel Database";
			  return false;
			}
			
			DataRow x;
			string sql = "SELECT sunitmins FROM sys WHERE snum = \"\"";
		    try{
		       cmd=new OleDbCommand(sql,cn);
		       rdr = cmd.ExecuteReader();
		       rdr.Read();
		       // sunitmins is the length of one booking unit in minutes; values outside 1–60 fall
		       // back to 10.
		       units = rdr.GetInt16(0);
		       if (units<1 || units>60){
		       	units = 10; //set to default
		       }
		       rdr.Close();
		    }catch(Exception){
		        _lastError = "Internal Error 0x89A";
		        cn.Close();
		        return false;
		    }
		    
		    sql = "SELECT snum, scurrmess FROM sys WHERE snum LIKE \"COLM%\"";
		    string tempValue;
		    try{
		       cmd=new OleDbCommand(sql,cn);
		       rdr = cmd.ExecuteReader();
		       while (rdr.Read()){
		       	   x = chairs.NewRow();
		       	   tempValue = rdr.GetString(0);
		       	   // snum starts with the four characters COLM, and the trimmed rest is the chair
		       	   // key; for example, "COLM 3" gives "3". A null name becomes "Unknown(0)".
		       	   x["Chair"] = tempValue.Substring(4,tempValue.Length-4).Trim();
		       	   x["Name"] = (rdr.GetValue(1)==DBNull.Value ? "Unknown(0)" : rdr.GetString(1) );
		       	   chairs.Rows.Add(x);
		       }
		       rdr.Close();
		    }catch(Exception ex){
        		_lastError = "Internal Error 0x89B\n" + ex.ToString() ;
        		cn.Close();
		        return false;
		    }
			
			// The dates use the invariant culture, so the # literals are month/day/year on any
			// locale.
			sql = "SELECT pat.plname, pat.pfname, apt.adate, apt.achair, apt.atime, apt.atimereq FROM pat, apt WHERE pat.pid = apt.apid "+
			" AND apt.adate > #" + startDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + "#" +
			" AND apt.adate < #" + endDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + "#";
		    try{
		       cmd=new OleDbCommand(sql,cn);
		       rdr = cmd.ExecuteReader();
		       while (rdr.Read()){
		           x = localAppts.NewRow();
		           string pln = (rdr.GetValue(0)==DBNull.Value ? "" : rdr.GetString(0));
		           string pfn = (rdr.GetValue(1)==DBNull.Value ? "" : rdr.GetString(1));
               	   // Null name parts become empty strings, and the name is built as last name then
               	   // first name.
               	   x["PatientName"] = pln + " " + pfn;
               	   
               	   // The calendar date comes from adate and the time of day from atime, joined as
               	   // text and parsed.
               	   DateTime startTime = DateTime.Parse(
               	     rdr.GetDateTime(2).ToString("MMMM dd, yyyy") + " " + rdr.GetDateTime(4).ToString("HH:mm")
               	   );
               	   
               	   x["ApptStartDateTime"] = startTime;
               	   // atimereq counts units, so 3 units of 10 minutes make a 30-minute appointment.
               	   int diff = rdr.GetInt16(5) * units;
               	   x["ApptEndDateTime"] = startTime.AddMinutes(diff);
               	   
               	   string thisChair = (rdr.GetValue(3)==DBNull.Value ? "" : rdr.GetString(3));
               	   // Single quotes are doubled so the chair text forms a valid DataTable.Select
               	   // literal; a chair with no match becomes "Unknown(1)".
               	   DataRow[] sr = chairs.Select("Chair = '"+ thisChair.Replace("'", "''") +"'");
               	   if (sr.Length==0){
               	   	 x["Operatory"] = "Unknown(1)";
               	   }else{
               	   	 x["Operatory"] = sr[0]["Name"];
               	   }
               	   localAppts.Rows.Add(x);
               }
		       rdr.Close();
		    }catch(Exception ex){
		    	_lastError = "Internal Error 0x51B\n" + ex.ToString();
		    	cn.Close();
		        return false;
		    }
			
		   cn.Close();
		   return true;
		}
		
		public string LastError
		{
			get{ return _lastError; }
		}
		
		/// <summary>
		/// Returns the length before the first NUL (for example, "AB" followed by two NULs gives
		/// 2), or the full length when there is no NUL. A null string throws inside and yields 0.
		/// </summary>
		int indexOfEOS(string tempString)
		{
			int p=0;
			
			try{
			  p = tempString.IndexOf('\0');
			  if (p==-1){
			     p = tempString.Length;
			  }
			}catch(Exception){
				return 0;
			}
			return p;
		}
		
		void Button1Click(object sender, EventArgs e)
		{
			DateTime start = DateTime.Parse("Dec 10, 2007 08:30:00");
			DateTime end = start.AddDays(7);
			DataTable localAppts = new DataTable();
		    localAppts.Columns.Add("PatientName",typeof(string));
		    localAppts.Columns.Add("ApptStartDateTime",typeof(DateTime));
		    localAppts.Columns.Add("ApptEndDateTime",typeof(DateTime));
		    localAppts.Columns.Add("Operatory",typeof(string));
			
			GetAbelAppointments(start, end, ref localAppts);
			
			MessageBox.Show(_lastError);
			
			for (int i=0;i<3;i++){
				MessageBox.Show(localAppts.Rows[i]["Operatory"].ToString());
			}
		}
		
		/// <summary>
		/// Releases the designer components when disposing, then lets Form release the rest.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components!=null){
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// Builds and wires the controls: the path box is read-only, the type box is a drop-down
		/// list whose first item is a placeholder, and the Shown event runs loadPath.
		/// </summary>
		void InitializeComponent()
		{
			groupBox1 = new GroupBox();
			browseBtn = new Button();
			dbPath = new TextBox();
			folderBrowserDialog1 = new FolderBrowserDialog();
			saveBtn = new Button();
			cancelBtn = new Button();
			groupBox2 = new GroupBox();
			dmsType = new ComboBox();
			groupBox1.SuspendLayout();
			groupBox2.SuspendLayout();
			SuspendLayout();
			
			groupBox1.Controls.Add(browseBtn);
			groupBox1.Controls.Add(dbPath);
			groupBox1.Location = new Point(12, 87);
			groupBox1.Name = "groupBox1";
			groupBox1.Size = new Size(420, 97);
			groupBox1.TabIndex = 0;
			groupBox1.TabStop = false;
			groupBox1.Text = "Database Location";
			
			browseBtn.Location = new Point(324, 68);
			browseBtn.Name = "browseBtn";
			browseBtn.Size = new Size(75, 23);
			browseBtn.TabIndex = 1;
			browseBtn.Text = "Browse";
			browseBtn.UseVisualStyleBackColor = true;
			browseBtn.Click += new EventHandler(BrowseBtnClick);
			
			dbPath.Location = new Point(15, 32);
			dbPath.Name = "dbPath";
			dbPath.ReadOnly = true;
			dbPath.Size = new Size(384, 20);
			dbPath.TabIndex = 0;
			
			saveBtn.Location = new Point(357, 190);
			saveBtn.Name = "saveBtn";
			saveBtn.Size = new Size(75, 23);
			saveBtn.TabIndex = 1;
			saveBtn.Text = "Save";
			saveBtn.UseVisualStyleBackColor = true;
			saveBtn.Click += new EventHandler(SaveBtnClick);
			
			cancelBtn.Location = new Point(269, 190);
			cancelBtn.Name = "cancelBtn";
			cancelBtn.Size = new Size(75, 23);
			cancelBtn.TabIndex = 2;
			cancelBtn.Text = "Cancel";
			cancelBtn.UseVisualStyleBackColor = true;
			cancelBtn.Click += new EventHandler(CancelBtnClick);
			
			groupBox2.Controls.Add(dmsType);
			groupBox2.Location = new Point(11, 13);
			groupBox2.Name = "groupBox2";
			groupBox2.Size = new Size(420, 68);
			groupBox2.TabIndex = 3;
			groupBox2.TabStop = false;
			groupBox2.Text = "Dental Management Software";
			
			dmsType.DropDownStyle = ComboBoxStyle.DropDownList;
			dmsType.FormattingEnabled = true;
			dmsType.Items.AddRange(new object[] {"<Select DMS Type>", "Dentrix", "Abeldent"});
			dmsType.Location = new Point(83, 29);
			dmsType.Name = "dmsType";
			dmsType.Size = new Size(250, 21);
			dmsType.TabIndex = 0;
			
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(441, 221);
			Controls.Add(groupBox2);
			Controls.Add(cancelBtn);
			Controls.Add(saveBtn);
			Controls.Add(groupBox1);
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			Name = "DB";
			ShowInTaskbar = false;
			Text = "DMS Settings";
			Shown += new EventHandler(DBShown);
			groupBox1.ResumeLayout(false);
			groupBox1.PerformLayout();
			groupBox2.ResumeLayout(false);
			ResumeLayout(false);
		}
	}
}
