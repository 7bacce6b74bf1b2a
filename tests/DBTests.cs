/*
 * Drives DB the way the calling program does, through its saved registry settings, its settings
 * dialog and GetAppointments, against Dentrix appt.dat files and Abeldent abel.mdb databases built
 * in temporary folders. Each test first writes settings and data, then reads appointments back
 * into a four-column DataTable and checks rows or LastError. The static constructor must run
 * before any Registry use, and each instance constructor clears the saved settings, so tests do
 * not see one another's values.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Windows.Forms;
using GCal_for_Dentrix;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using Xunit;

// Through DB as the calling program uses it. HKLM lives under a temporary MONO_REGISTRY_PATH.
public class DBTests
{
	const string Settings = @"SOFTWARE\Dallelor\DMS To GCal";
	const string DentrixSettings = @"Software\Dentrix Dental Systems, Inc.\Dentrix\General";
	
	static DBTests()
	{
		// Set before the first Registry access, so HKLM and HKCU are read from and written to this
		// temporary folder.
		Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "DBTests-registry"));
	}
	
	public DBTests()
	{
		// The false argument means no exception is thrown when the key does not exist yet.
		Registry.LocalMachine.DeleteSubKeyTree(Settings, false);
	}
	
	static string NewFolder()
	{
		string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Directory.CreateDirectory(dir);
		return dir;
	}
	
	static DB Saved(string dmsType, string path)
	{
		RegistryKey rk = Registry.LocalMachine.CreateSubKey(Settings);
		rk.SetValue("DMSType", dmsType);
		// A null path leaves PATH unset, which the fallback and no-DMS tests need.
		if (path != null) rk.SetValue("PATH", path);
		rk.Close();
		// The DB is built only after the key is written and closed.
		return new DB();
	}
	
	static DataTable Appointments(DB db, string start, string end)
	{
		DataTable appts = new DataTable();
		appts.Columns.Add("PatientName", typeof(string));
		appts.Columns.Add("ApptStartDateTime", typeof(DateTime));
		appts.Columns.Add("ApptEndDateTime", typeof(DateTime));
		appts.Columns.Add("Operatory", typeof(string));
		// LastError is the assertion message, so a failed fetch shows DB's own error text.
		Assert.True(db.GetAppointments(DateTime.Parse(start), DateTime.Parse(end), ref appts), db.LastError);
		return appts;
	}
	
	static void AssertRow(DataRow row, string name, string start, string end, string operatory)
	{
		Assert.Equal(name, row["PatientName"]);
		Assert.Equal(DateTime.Parse(start), row["ApptStartDateTime"]);
		Assert.Equal(DateTime.Parse(end), row["ApptEndDateTime"]);
		Assert.Equal(operatory, row["Operatory"]);
	}
	
	// appt.dat: a 2862-byte header, then 286-byte records.
	static string ApptDat(string dir, int partialBytes = 0)
	{
		using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(dir, "appt.dat")))){
			w.Write(new byte[2862]);
			Record(w, 1, new DateTime(2007, 12, 10), "OP1", "Smith, Ann", 30, 8, 30);
			Record(w, 0, new DateTime(2007, 12, 11), "OP1", "Deleted", 30, 9, 0);
			Record(w, 3, new DateTime(2007, 12, 17), "OP22", "Long Name Of Exactly 32 Letters!", 45, 16, 5);
			Record(w, 4, new DateTime(2007, 12, 18), "OP1", "Later", 30, 9, 0);
			w.Write(new byte[partialBytes]);
		}
		return dir;
	}
	
	static void Record(BinaryWriter w, int id, DateTime day, string zone, string name, short len, byte h, byte m)
	{
		// The fields add up to 4+4+1+4+7+32+4+2+93+1+1+133 = 286 bytes, which is one record.
		w.Write(id);
		// The day is stored as whole days counted from 1700-02-28.
		w.Write((int)(day - new DateTime(1700, 2, 28)).TotalDays);
		w.Write((byte)0);
		w.Write(Encoding.ASCII.GetBytes(zone.PadRight(4, '\0')));
		w.Write(new byte[7]);
		w.Write(Encoding.ASCII.GetBytes(name.PadRight(32, '\0')));
		w.Write(0);
		// Length in minutes, so the 16:05 record with 45 ends at 16:50.
		w.Write(len);
		w.Write(new byte[93]);
		w.Write(h);
		w.Write(m);
		w.Write(new byte[133]);
	}
	
	[Fact]
	public void SaveStoresTypeAndPathThatGetAppointmentsUses()
	{
		string dir = ApptDat(NewFolder());
		DB dialog = new DB();
		// Filling the controls and clicking inside Shown lets ShowDialog run without a user.
		dialog.Shown += (s, e) => {
			dialog.Controls.Find("dmsType", true)[0].Text = "Dentrix";
			dialog.Controls.Find("dbPath", true)[0].Text = dir;
			((Button)dialog.Controls.Find("saveBtn", true)[0]).PerformClick();
		};
		dialog.ShowDialog();
		
		DB reopened = new DB();
		string shownType = null, shownPath = null;
		reopened.Shown += (s, e) => {
			shownType = reopened.Controls.Find("dmsType", true)[0].Text;
			shownPath = reopened.Controls.Find("dbPath", true)[0].Text;
			((Button)reopened.Controls.Find("cancelBtn", true)[0]).PerformClick();
		};
		reopened.ShowDialog();
		Assert.Equal("Dentrix", shownType);
		Assert.Equal(dir, shownPath);
		// With the 10th to the 17th, the 17th's record is counted but the zero-id and 18th records
		// are not.
		Assert.Equal(2, Appointments(reopened, "2007-12-10", "2007-12-17").Rows.Count);
	}
	
	[Fact]
	public void DentrixPathFallsBackToDentrixOwnSetting()
	{
		string dir = ApptDat(NewFolder());
		DB db = Saved("Dentrix", null);
		RegistryKey rk = Registry.CurrentUser.CreateSubKey(DentrixSettings);
		rk.SetValue("PATH", dir);
		try{
			Assert.Equal(2, Appointments(db, "2007-12-10", "2007-12-17").Rows.Count);
		}finally{
			// Removed in finally so the HKCU value never leaks into other tests.
			rk.DeleteValue("PATH");
			rk.Close();
		}
	}
	
	[Fact]
	public void DentrixReadsRecordsInRange()
	{
		// The start of 08:00 still takes in the 08:30 record.
		DataTable appts = Appointments(Saved("Dentrix", ApptDat(NewFolder())), "2007-12-10 08:00", "2007-12-17");
		
		Assert.Equal(2, appts.Rows.Count);
		AssertRow(appts.Rows[0], "Smith, Ann", "2007-12-10 08:30", "2007-12-10 09:00", "OP1");
		AssertRow(appts.Rows[1], "Long Name Of Exactly 32 Letters!", "2007-12-17 16:05", "2007-12-17 16:50", "OP22");
	}
	
	static void AssertFails(DB db, string error)
	{
		DataTable appts = null;
		// A null table is passed, so each of these calls must fail before using it.
		Assert.False(db.GetAppointments(DateTime.Now, DateTime.Now, ref appts));
		Assert.Equal(error, db.LastError);
	}
	
	[Fact]
	public void DentrixFailures()
	{
		AssertFails(new DB(), "No DMS Selected. Check DB Settings.");
		AssertFails(Saved("Dentrix", NewFolder()), "Cannot Find Database. Check DMS Settings.");
		// The 100 extra bytes leave a partial record after the last whole one.
		AssertFails(Saved("Dentrix", ApptDat(NewFolder(), 100)), "Unknown Error 0x0002");
	}
	
	// abel.mdb for the stand-in: an SQLite file with the columns the three queries read.
	static string AbelMdb(int unitMinutes, params object[] rows)
	{
		string dir = NewFolder();
		using (SqliteConnection cn = new SqliteConnection("Data Source=" + Path.Combine(dir, "abel.mdb"))){
			cn.Open();
			Execute(cn, "CREATE TABLE sys (snum TEXT, sunitmins INTEGER, scurrmess TEXT);" +
				"CREATE TABLE pat (pid INTEGER, plname TEXT, pfname TEXT);" +
				"CREATE TABLE apt (apid INTEGER, adate DATETIME, achair TEXT, atime DATETIME, atimereq INTEGER);" +
				"INSERT INTO pat VALUES (1, 'Smith', 'Ann')", null);
			// The sys row with an empty snum holds the minutes per appointment unit.
			Execute(cn, "INSERT INTO sys (snum, sunitmins) VALUES ('', @p0)", unitMinutes);
			Execute(cn, "INSERT INTO sys (snum, scurrmess) VALUES ('COLM1', 'Chair One')", null);
			// COLM2 has no name, for the unknown-chair case.
			Execute(cn, "INSERT INTO sys (snum, scurrmess) VALUES ('COLM2', NULL)", null);
			// The rows come in groups of four: adate, achair, atime, atimereq.
			for (int i = 0; i < rows.Length; i += 4){
				Execute(cn, "INSERT INTO apt VALUES (1, @p0, @p1, @p2, @p3)", rows[i], rows[i + 1], rows[i + 2], rows[i + 3]);
			}
		}
		return dir;
	}
	
	static void Execute(SqliteConnection cn, string sql, params object[] values)
	{
		using (SqliteCommand cmd = new SqliteCommand(sql, cn)){
			// A lone null argument arrives as a null array, not as one null value, hence the null
			// check.
			for (int i = 0; values != null && i < values.Length; i++){
				cmd.Parameters.AddWithValue("@p" + i, values[i]);
			}
			cmd.ExecuteNonQuery();
		}
	}
	
	[Fact]
	public void AbeldentReadsAppointmentsInRange()
	{
		// Only atime's time of day is used: 09:30 plus 3 units of 15 minutes ends at 10:15.
		string dir = AbelMdb(15,
			"2007-12-09 00:00:00", "1", "1899-12-30 08:00:00", 2,
			"2007-12-10 00:00:00", "1", "1899-12-30 09:30:00", 3,
			"2007-12-18 00:00:00", "1", "1899-12-30 10:00:00", 2);
		DB db = Saved("Abeldent", dir);
		DataTable appts = Appointments(db, "2007-12-10", "2007-12-17");
		
		Assert.Equal(1, appts.Rows.Count);
		AssertRow(appts.Rows[0], "Smith Ann", "2007-12-10 09:30", "2007-12-10 10:15", "Chair One");
		// Each fetch closes its connection, so a second one leaves no more files open.
		int open = Directory.GetFiles("/proc/self/fd").Length;
		Appointments(db, "2007-12-10", "2007-12-17");
		Assert.Equal(open, Directory.GetFiles("/proc/self/fd").Length);
	}
	
	[Fact]
	public void AbeldentUnitAndChairDefaults()
	{
		// With 61 minutes per unit the rows are expected to use 10 minutes per unit: 2 units give
		// 20 and 1 gives 10.
		string dir = AbelMdb(61,
			"2007-12-11 00:00:00", "2", "1899-12-30 09:00:00", 2,
			"2007-12-12 00:00:00", "7", "1899-12-30 11:00:00", 1);
		DataTable appts = Appointments(Saved("Abeldent", dir), "2007-12-10", "2007-12-17");
		
		Assert.Equal(2, appts.Rows.Count);
		// Chair 2 has a COLM2 row with no name and chair 7 has no row at all; these are expected
		// as Unknown(0) and Unknown(1).
		AssertRow(appts.Rows[0], "Smith Ann", "2007-12-11 09:00", "2007-12-11 09:20", "Unknown(0)");
		AssertRow(appts.Rows[1], "Smith Ann", "2007-12-12 11:00", "2007-12-12 11:10", "Unknown(1)");
	}
	
	[Fact]
	public void AbeldentWithoutDatabaseFails()
	{
		AssertFails(Saved("Abeldent", NewFolder()), "Cannot find Abel.mdb in DMS Path");
	}
}
