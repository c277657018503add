/*
 * Installer class that sets up a web application when the setup's custom action runs Install.
 * Install reads the target host, virtual directory, install folder and database settings from
 * Context.Parameters. It then replaces the IIS virtual directory on the first web site and
 * restores the database from a backup shipped under the install folder. Next it rewrites the
 * strConn setting in web.config, grants folder permissions through cacls, and opens the login page
 * in Internet Explorer. The SQL helpers each open and close their own connection, and the four
 * string fields only carry values between steps of a single Install call.
 */
using System;
using System.IO;
using System.Xml;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Collections;
using System.Configuration;
using System.ComponentModel;
using System.DirectoryServices;
using System.Windows.Forms;
using System.Configuration.Install;

namespace DBInstall
{
	/// <summary>
	/// Installer 的摘要说明。
	/// </summary>
	[RunInstaller(true)]
	public class InstallDb : System.Configuration.Install.Installer
	{
        string iis = "";
        string virtualdir = "";
        string physicaldir = "";
        string website = "";
		/// <summary> 
		/// 必需的设计器变量。
		/// </summary>
		private System.ComponentModel.Container components = null;

		public InstallDb()
		{
			// 该调用是设计器需要的。
			InitializeComponent();
		}


		/// <summary>
		/// Switches to DatabaseName before running the statement; Install passes "master" so a
		/// restore never runs inside the database it replaces.
		/// </summary>
		private void ExecuteSql(string connStr,string DatabaseName,string Sql)
		{
			SqlConnection Conn1 = new SqlConnection(connStr);
			SqlCommand Comm = new SqlCommand (Sql, Conn1);
			Conn1.Open();
			Conn1.ChangeDatabase(DatabaseName);
			try
			{
				Comm.ExecuteNonQuery();
			}
			finally
			{
				Conn1.Close();
			}
		}

		//得到数据文件的位置
		private string  GetDbPath(string connStr,string Sql)
		{
			SqlConnection Conn1 = new SqlConnection(connStr);
			SqlCommand Comm = new SqlCommand (Sql, Conn1);
			Conn1.Open();
			// Only the first column of the first row is read; with no row the fallback "c:" is
			// returned.
			SqlDataReader dr=Comm.ExecuteReader();
			try
			{
				if (dr.Read())
				{
					return dr[0].ToString();
				}
				else
				{
					return  "c:";
				}
			}
			finally
			{
				Conn1.Close();
			}
		}

		//判断数据库中是否已经存在这个库里
		private string  GetDbName(string connStr,string Sql)
		{
			SqlConnection Conn1 = new SqlConnection(connStr);
			SqlCommand Comm = new SqlCommand (Sql, Conn1);
			Conn1.Open();
			// Returns the first column of the first row, or "" when the query finds nothing, which
			// Install reads as "database absent".
			SqlDataReader dr=Comm.ExecuteReader();
			try
			{
				if (dr.Read())
				{
					return dr[0].ToString();
				}
				else
				{
					return  "";
				}
			}
			finally
			{
				Conn1.Close();
			}
		}

		//转义SQL字符串中的单引号
		private string QuoteString(string value)
		{
			if (value == null)
			{
				return "";
			}
			// Doubling quotes lets the value sit inside a '...' literal, e.g. O'Neil becomes
			// O''Neil; null gives "".
			return value.Replace("'", "''");
		}

		//将名称作为SQL标识符引用
		private string QuoteName(string value)
		{
			if (value == null)
			{
				return "";
			}
			// Brackets the name and doubles any closing bracket, so a]b becomes [a]]b]; used for
			// the database name in the restore statement.
			return "[" + value.Replace("]", "]]") + "]";
		}

        //获取网站ID号
        private string GetNewWebSiteID(string HostName)
        {
            ArrayList arr = new ArrayList();
            string siteid;
            string connstr = string.Format("IIS://{0}/w3svc", HostName);
            DirectoryEntry objRoot = new DirectoryEntry(connstr);
            foreach (DirectoryEntry oChild in objRoot.Children)
            {
                if (oChild.SchemaClassName == "IIsWebServer")
                {
                    siteid = oChild.Name;
                    arr.Add(Convert.ToInt32(siteid));
                }
            }
            return arr[0].ToString();
        }


		protected override void OnAfterInstall(System.Collections.IDictionary savedState)
		{
			base.OnAfterInstall (savedState);

		}

		public override void Install(System.Collections.IDictionary stateSaver)
		{
			base.Install (stateSaver);
            // StringDictionary returns null for a missing key, so an absent parameter fails here
            // with NullReferenceException.
            iis = Context.Parameters["iis"].ToString(); //IIS信息
            virtualdir = Context.Parameters["virtualdir"].ToString();
            physicaldir = Context.Parameters["targetdir"].ToString();
            website = this.GetNewWebSiteID(iis);

            //删除同名虚拟目录
            DirectoryEntry entryWebServer = new DirectoryEntry("IIS://" + iis + "/W3SVC/" + website + "/ROOT");
            DirectoryEntries entries = entryWebServer.Children;
            // Deleting an existing directory with the same name first keeps the Children.Add below
            // from colliding with it.
            foreach (DirectoryEntry objDel in entries)
            {
                if (objDel.Name == virtualdir)
                {
                    DirectoryEntry deVirDir = new DirectoryEntry("IIS://" + iis + "/W3SVC/" + website + "/ROOT");
                    deVirDir.Invoke("Delete", new Object[] { "IIsWebVirtualDir", virtualdir });
                    deVirDir.CommitChanges();
                }
            }

            //建立虚拟目录
            DirectoryEntry dsEntry = null;
            DirectoryEntry dsNewVirDir = null;
            dsEntry = new DirectoryEntry("IIS://" + iis + "/W3SVC/" + website + "/ROOT");
            dsNewVirDir = dsEntry.Children.Add(virtualdir, "IIsWebVirtualDir");
            // AppCreate makes the new directory an IIS application before its properties are
            // written.
            dsNewVirDir.Invoke("AppCreate", new object[] { true });
            dsNewVirDir.Properties["Path"][0] = physicaldir;	//设置虚拟目录的物理地址
            dsNewVirDir.Properties["DefaultDoc"][0] = "Login.aspx";		//设置虚拟目录的默认文档
            dsNewVirDir.Properties["AccessRead"][0] = true;		//允许读取
            dsNewVirDir.Properties["ContentIndexed"][0] = false; 	//设置目录不可索引
            dsNewVirDir.Properties["AppFriendlyName"][0] = virtualdir;	//应用程序名称与你虚拟目录名称相同
            dsNewVirDir.Properties["AppIsolated"][0] = 2;		//隔离应用程序
            dsNewVirDir.Properties["AccessScript"][0] = true;		//执行权限
            dsNewVirDir.Properties["DontLog"][0] = true;		//不记录日志
            // The new entry is committed before its parent so the parent's commit includes a saved
            // child.
            dsNewVirDir.CommitChanges();			//写入新的服务器目录 
            dsEntry.CommitChanges();				//写到虚拟目录

			// No initial catalog is given, so queries start in the login's default database until
			// ExecuteSql switches it.
			string dbserver = string.Format("data source={0};user id={1};password={2};persist security info=false;packet size=4096",
				Context.Parameters["dbserver"],Context.Parameters["user"],Context.Parameters["pwd"]);

			string dbpath="";
			string sql = "";
			string dbname = "";
			//判断数据库是否已经存在
			dbname=GetDbName (dbserver,"select name from master..sysdatabases where name in ('" + QuoteString(Context.Parameters["dbname"]) + "')");
			if (dbname=="")
			{
				//取得数据文件的路径
				dbpath=GetDbPath (dbserver,"select top 1 filename from master.dbo.sysfiles");
				dbpath = dbpath.Trim();
				dbpath=dbpath.Substring(0,dbpath.LastIndexOf("\\"));
				//生成还原数据库的SQL语句
				sql="restore database " + QuoteName(Context.Parameters["dbname"]) + " from disk='" + QuoteString(Context.Parameters["targetdir"]) + "Data\\EasyExam.bak' with move 'EasyExam' to '" + QuoteString(dbpath) + "\\" + QuoteString(Context.Parameters["dbname"]) + ".mdf',move 'EasyExam_Log' to '" + QuoteString(dbpath) + "\\" + QuoteString(Context.Parameters["dbname"]) + "_Log.ldf'";
				ExecuteSql (dbserver,"master",sql);
			}
			else
			{
				//问询
				if (MessageBox.Show(Context.Parameters["dbname"]+ "数据库已经存在，确定覆盖吗？","提示",MessageBoxButtons.YesNo,MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
				{
					//取得数据文件的路径
					dbpath=GetDbPath (dbserver,"select top 1 filename from master.dbo.sysfiles");
					dbpath = dbpath.Trim();
					dbpath=dbpath.Substring(0,dbpath.LastIndexOf("\\"));
					//生成还原数据库的SQL语句
					sql="restore database " + QuoteName(Context.Parameters["dbname"]) + " from disk='" + QuoteString(Context.Parameters["targetdir"]) + "Data\\EasyExam.bak' with move 'EasyExam' to '" + QuoteString(dbpath) + "\\" + QuoteString(Context.Parameters["dbname"]) + ".mdf',move 'EasyExam_Log' to '" + QuoteString(dbpath) + "\\" + QuoteString(Context.Parameters["dbname"]) + "_Log.ldf',replace";
					ExecuteSql (dbserver,"master",sql);
				}
			}

			//修改数据库连接
			FileInfo oFi = new FileInfo(Context.Parameters["targetdir"] +@"/web.config");
			if(!oFi.Exists)
			{
				throw new InstallException("缺少配置文件 :" + Context.Parameters["targetdir"] +@"/web.config");
			}
				
			XmlDocument myDocument = new XmlDocument();
			myDocument.Load(oFi.FullName);
			// Only add elements whose key is strConn get a new value; every other appSettings
			// entry is saved unchanged.
			foreach(XmlNode node in myDocument["configuration"]["appSettings"])
			{
				if(node.Name=="add")
				{
					if(node.Attributes.GetNamedItem("key").Value == "strConn")
					{
						node.Attributes.GetNamedItem("value").Value = "server=" + Context.Parameters["dbserver"] + ";database=" + Context.Parameters["dbname"] + ";uid=" + Context.Parameters["user"] + ";pwd=" + Context.Parameters["pwd"];
					}
				}
			}

			myDocument.Save(oFi.FullName);

			//修改权限：
			this.addpathPower(@"\ChartImages");
			this.addpathPower(@"\Data");
			this.addpathPower(@"\GradeManag");
            this.addpathPower(@"\PersonInfo");
            this.addpathPower(@"\RubricManag");
            this.addpathPower(@"\UpLoadFiles");

            // Opens the new application's login page on the same host and virtual directory that
            // were configured above.
            string strCmd = "IEXPLORE.EXE";
            string strArgument = "http://" + Context.Parameters["iis"] + "/" + Context.Parameters["virtualdir"] + "/Login.aspx";
            System.Diagnostics.Process.Start(strCmd, strArgument);
		}


		protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
		{
			base.OnBeforeInstall (savedState);

		}



		/// <summary>
		/// A null saved state aborts the uninstall with an exception; otherwise the base installer
		/// does all the work.
		/// </summary>
		public override void Uninstall(System.Collections.IDictionary savedState)
		{
			if(savedState == null)
			{
				throw new ApplicationException("未能卸载！");
			}
			base.Uninstall (savedState);

		}

		public override void Rollback(System.Collections.IDictionary savedState)
		{
			base.Rollback (savedState);

		}

		/// <summary> 
		/// 清理所有正在使用的资源。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only a managed-dispose call releases the designer container.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		
		#region 为目录设置权限

		/// <summary>
		/// 为目录设置权限
		/// </summary>
		/// <param name="pathname">路径名称</param>
		public void addpathPower(string pathname)
		{
			try
			{
				// Runs a hidden cmd.exe and types the cacls command into its redirected input: /t
				// recurses, /e edits the existing ACL instead of replacing it, /c continues past
				// errors, /g grants the right.
				System.Diagnostics.Process Proc=new System.Diagnostics.Process();
				Proc.StartInfo.FileName="cmd.exe";
				Proc.StartInfo.UseShellExecute=false;
				Proc.StartInfo.RedirectStandardInput=true;//是否能从StandardInput读取输入
				Proc.StartInfo.RedirectStandardOutput=true;//是否能从StandardOutput读取输出
				Proc.StartInfo.RedirectStandardError=true;//是否能从StandardError读取输出
				Proc.StartInfo.CreateNoWindow=true;//是否不创建窗口
				Proc.Start();
				Proc.StandardInput.WriteLine(String.Format("cacls \"{0}" + pathname + "\"  /t  /e  /c  /g  everyone:f",Context.Parameters["targetdir"]));
				Proc.StandardInput.WriteLine("exit");
				// Close releases the Process object without waiting for cmd to finish, and the
				// redirected output is never read.
				Proc.Close();
			}
			catch(Exception exx)
			{
				// Any failure is rethrown as ApplicationException carrying only the original
				// message.
				throw new ApplicationException(exx.Message);
			}
		}

		#endregion

		#region Component Designer generated code
		/// <summary> 
		/// 设计器支持所需的方法 - 不要使用代码编辑器 
		/// 修改此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
