/*
 * Base component for outputs that write files. Start resolves targetDirectory from outDirType and
 * middlePath and creates the folder. When outDirType is MainSourcePath and a parent WormholeSrc
 * reports a non-empty main directory, that directory is used instead of the general utility.
 * Subclasses rely on targetDirectory and targetFileFullPath being set by then. The clear and
 * delete helpers then act on those paths.
 */
using System.IO;
using UnityEngine;

namespace Wormhole
{
	public class WOutFileBase : WOutBase
	{
		/// <summary>
		/// 输出路径
		/// </summary>
		[Header("要保存的目标文件夹的路径")]
		public DirType outDirType;

		/// <summary>
		/// 输出到文件的中间路径
		/// </summary>
		[Header("从outDirType指定的文件夹根路径下的文件夹到最终保存的文件夹名称连成的路径，需要区分多个WOut…输出文件夹，可以设置为如WormholeOut/XXX")]
		public string middlePath = "WormholeOut";
		/// <summary>
		/// 传递出的数据所保存的目录路径
		/// </summary>
		internal string targetDirectory = "";

		/// <summary>
		/// 文件名
		/// </summary>
		[Header("存储的文件名（不带扩展名）")]
		public string fileNameWithoutExtName = "";
        /// <summary>
        /// 拼出来的文件路径（不带扩展名）
        /// </summary>
        protected string targetFileFullPath = "";

        /// <summary>
        /// 输出的时候向文件名后面添加后缀
        /// </summary>
        [Header("输出的文件名是否带后缀（时间后缀、数字编号后缀）")]
		public SuffixType suffixType;

		protected override void Start()
		{
			base.Start();
			// Everything from the first dot is dropped, so "report.v2.txt" becomes "report".
			if (fileNameWithoutExtName.Contains("."))
			{
				fileNameWithoutExtName = fileNameWithoutExtName.Remove(fileNameWithoutExtName.IndexOf('.'));
			}

			// 如果当前组件在WormholeSrc下，且outDirType是根路径，则使用WormholeSrc的主目录路径
			if (outDirType == DirType.MainSourcePath)
			{
				// GetComponentInParent also checks this GameObject itself.
				WormholeSrc wormholeSrc = GetComponentInParent<WormholeSrc>();
				if (wormholeSrc != null)
				{
					string mainDirPath = wormholeSrc.GetMainDirPath();
					if (!string.IsNullOrEmpty(mainDirPath))
					{
						// 使用主目录路径
						targetDirectory = Path.Combine(mainDirPath, middlePath);
					}
					else
					{
						// 回退到原来的逻辑
						targetDirectory = GeneralUtility.GetTargetDirPath(outDirType, middlePath);
					}
				}
				else
				{
					// 不在WormholeSrc下，使用原来的逻辑
					targetDirectory = GeneralUtility.GetTargetDirPath(outDirType, middlePath);
				}
			}
			else
			{
				// outDirType不是根路径，使用原来的逻辑
				targetDirectory = GeneralUtility.GetTargetDirPath(outDirType, middlePath);
			}

			//确保目标文件夹存在
			if (!Directory.Exists(targetDirectory))
			{
				// CreateDirectory also creates any missing parent folders.
				Directory.CreateDirectory(targetDirectory);
			}
		}

		/// <summary>
		/// 清空输出文件夹中的文件
		/// </summary>
		public virtual void ClearTargetDirectory()
		{
			DirectoryInfo di = new DirectoryInfo(targetDirectory);
			if (di.Exists)
			{
				// Deletes the folder itself recursively, not just its files; Start recreates it
				// only once, so later writes need the folder created again.
				di.Delete(true);
			}
		}
		
		/// <summary>
		/// 删除输出文件夹中对应的文件
		/// </summary>
		public virtual void DeleteTargetFile()
		{
			FileInfo fi = new FileInfo(targetFileFullPath);
			if(fi.Exists)
			{
				// Does nothing when the file does not exist.
				fi.Delete();
			}
		}
	}
}
