/*
 * Wraps a raw window handle number as an IWin32Window, so it can be passed wherever Windows Forms
 * expects an owner window.
 */
using System;
using System.DirectoryServices;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using AlviZo;
using System.ComponentModel.Design;
using System.DirectoryServices.AccountManagement;

// ReSharper disable InconsistentNaming

namespace AlviZo
{
	public class HWndWrapper : IWin32Window
	{
		private IntPtr m_handle;
		public HWndWrapper(long handle) => this.m_handle = (IntPtr) handle;

		public IntPtr Handle => m_handle;
	}
}
