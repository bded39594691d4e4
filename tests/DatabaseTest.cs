namespace LANTETRO.Tests
{
  using System;
  using System.Linq;
  using System.Threading;
  using System.Windows.Forms;
  using LANTETRO.DataLayer.Properties;
  using SqlServer;

  /// <summary>
  /// Each test gets a SQL Server stand-in of its own, on a free port with a fresh database; the setting
  /// points the data layer at it, so the tests run one at a time.
  /// </summary>
  public abstract class DatabaseTest
  {
    protected DatabaseTest()
    {
      TdsServer server = new TdsServer( 0 );
      Settings.Default["NorthwindConnectionString"] =
        string.Format( "Data Source=127.0.0.1,{0};Initial Catalog=Northwind;User ID=sa;Password=stand-in", server.Port );
    }

    /// <summary>
    /// Clicks p_button of the next dialog that opens, from another thread, as a user would, and keeps
    /// the dialog's caption in m_answered.
    /// </summary>
    protected void Answer( string p_button )
    {
      new Thread( () =>
      {
        for( int i = 0; i < 200; i++ )
        {
          Thread.Sleep( 50 );
          Form dialog = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
          if( dialog != null && dialog.IsHandleCreated )
          {
            m_answered = dialog.Text;
            dialog.Invoke( new Action( () => dialog.Controls.OfType<Button>().Single( b => b.Text.Replace( "&", "" ) == p_button ).PerformClick() ) );
            return;
          }
        }
      } ) { IsBackground = true }.Start();
    }

    protected string m_answered;
  }
}
