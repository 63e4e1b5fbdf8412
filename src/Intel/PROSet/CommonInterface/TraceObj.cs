/*
 * Builds timestamped enter, exit and levelled messages for the method that creates a TraceObj, and
 * passes each message to Write along with the matching TraceSwitch level flag. The constructor
 * records the start time and the caller's name. The message methods prefix that name, and the
 * finalizer reports the elapsed time.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Reflection;



namespace Intel.PROSet.CommonInterface
{
	public class TraceObj
	{
		private TraceSwitch m_switch = null;
		private string m_FunctionName = "";
		private DateTime m_Start = new DateTime();

		public TraceObj()
		{
			m_Start = DateTime.Now;
            // The TraceLevel switch reads its level from configuration, and TraceInfo,
            // TraceVerbose and the other flags are true only at that level or above.
            m_switch = new TraceSwitch("TraceLevel", "Traces for Intel(R) " + Assembly.GetExecutingAssembly().GetName().Name);

			StringBuilder sb = new StringBuilder();

			StackTrace st = new StackTrace();
			StackFrame[] sfArr = st.GetFrames();
			// Walks from the outermost frame down to index 1, which skips frame 0 (this
			// constructor). For frames [ctor, Load, Main], sb becomes "Main->Load" and
			// m_FunctionName ends as "Load"; with a single frame it stays "".
			for( int i = sfArr.Length-1 ; i >= 1 ; i--)
			{
				StackFrame sf = sfArr[i];

				if( sb.Length  > 0 )sb.Append("->");

				m_FunctionName = sf.GetMethod().Name;
				sb.Append( m_FunctionName );
			}

			Write( m_switch.TraceInfo,"[" + m_Start.ToString("HH:mm:ss.fff") + "]  ENTER " + m_FunctionName);
			Write( m_switch.TraceVerbose,"\tStack: " + sb.ToString());
		}

		/// <summary>
		/// Runs when the garbage collector finalizes the object, so the time covers construction to
		/// finalization, not the caller's return.
		/// </summary>
		~TraceObj()
		{
			TimeSpan ts = DateTime.Now.Subtract(m_Start);
			Write( m_switch.TraceInfo, " [" + m_Start.ToString("HH:mm:ss.fff") + "]  EXIT "+m_FunctionName+ "   " + 
				"Execuction Time = " + ts.TotalMilliseconds.ToString() + "ms");
		}

		public void Error( string msg )
		{
			StringBuilder sb = new StringBuilder();

			sb.Append( "\tError:  (" );
			sb.Append( m_FunctionName );
			sb.Append(")");
			sb.Append( msg );
			
			Write( m_switch.TraceError, sb );
		}

		public void Error( Exception e)
		{
			StringBuilder sb = new StringBuilder();

            sb.Append("\tError:  (");
            sb.Append(m_FunctionName);
            sb.Append(")");

            // A null exception leaves only the prefix, and the inner message follows with no
            // separator.
            if (e != null)
            {
                if (!String.IsNullOrEmpty(e.Message))
                {
                    sb.Append(e.Message);
                }

                if (e.InnerException != null && !String.IsNullOrEmpty(e.InnerException.Message))
                {
                    sb.Append("INNER:  " + e.InnerException.Message);
                }
            }		

			Write( m_switch.TraceError, sb );
		}

		public void Warn( string msg )
		{
			StringBuilder sb = new StringBuilder();

			sb.Append( "\tWarn:  (" );
			sb.Append( m_FunctionName );
			sb.Append(")");
            sb.Append(msg);

			Write(m_switch.TraceWarning, sb );
		}

		public void Info( string msg )
		{
			StringBuilder sb = new StringBuilder();

			sb.Append( "\tInfo:  (" );
			sb.Append( m_FunctionName );
			sb.Append(")");
            sb.Append(msg);

			Write(m_switch.TraceInfo, sb );
		}

		/// <summary>
		/// Uses the Info label but only passes at verbose level.
		/// </summary>
		public void Details( string msg )
		{
			StringBuilder sb = new StringBuilder();

			sb.Append( "\tInfo:  (" );
			sb.Append( m_FunctionName );
			sb.Append(")");
			sb.Append( msg );

			Write(m_switch.TraceVerbose, sb );
		}

		private void Write( bool TraceSwitch, Object msg)
		{
			try
			{
				if( TraceSwitch ){
				}
			}
			catch
			{
			}
		}

	}
}
