using System;
using System.Data;
using GCal_for_Dentrix;

// The calling program's part: the settings dialog, then the appointments from the first date to
// the second.
class Program
{
	[STAThread]
	static int Main(string[] args)
	{
		DB db = new DB();
		db.ShowDialog();
		
		DataTable appts = new DataTable();
		appts.Columns.Add("PatientName", typeof(string));
		appts.Columns.Add("ApptStartDateTime", typeof(DateTime));
		appts.Columns.Add("ApptEndDateTime", typeof(DateTime));
		appts.Columns.Add("Operatory", typeof(string));
		
		if (!db.GetAppointments(DateTime.Parse(args[0]), DateTime.Parse(args[1]), ref appts)){
			Console.WriteLine(db.LastError);
			return 1;
		}
		foreach (DataRow row in appts.Rows){
			Console.WriteLine("{0:yyyy-MM-dd HH:mm} {1:yyyy-MM-dd HH:mm} {2} {3}",
				row["ApptStartDateTime"], row["ApptEndDateTime"], row["Operatory"], row["PatientName"]);
		}
		return 0;
	}
}
