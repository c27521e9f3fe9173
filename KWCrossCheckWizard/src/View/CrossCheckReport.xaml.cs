/*
 * Window that fills its fields from the serial number, calibration date, test date and result list
 * passed to the constructor, and that can write its page to an XPS file. SetReportData runs inside
 * the constructor, so all the data must be supplied at construction. The result list goes to the
 * table control, which lays out the results on the page.
 */
using eMoyoPluginManager;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;

using CrossCheckCS;
using System.IO;
using BRINENOR;

namespace KWCrossCheckWizard.View
{
    /// <summary>
    /// Interaction logic for CrossCheckReport.xaml
    /// Window displaying results of a cross-check test
    /// </summary>
    public partial class CrossCheckReport : Window
    {
        string m_kw_sn;
        string m_kw_calibration_date;
        string m_cross_check_test_date;
        /// <summary>
        /// Kept for the table control, which receives the list in SetReportData.
        /// </summary>
        List<KW_CrossCheckResult> m_kw_results;

        public CrossCheckReport(string serial_num, string kw_calibration_date, string cross_check_test_date, List<KW_CrossCheckResult> kw_results)
        {
            InitializeComponent();
            m_kw_sn = serial_num;
            m_kw_calibration_date = kw_calibration_date;
            m_cross_check_test_date = cross_check_test_date;
            m_kw_results = kw_results;
            SetReportData();
        }

        void SetReportData()
        {
            m_text_kw_sn.Text = m_kw_sn;
            m_text_kw_calibration_date.Text = m_kw_calibration_date;
            m_text_cross_check_test_date.Text = m_cross_check_test_date;
            // The whole result list is handed to the table control in a single call.
            m_cross_check_result_table.AddCrossCheckResults(m_kw_results);
        }

        public void PrintXPS_Report(string xps_report_filename)
        {
            // The page's content is written as one visual, and the document is then closed so the
            // file is complete on disk.
            XpsDocument xps_document = new XpsDocument(xps_report_filename, System.IO.FileAccess.ReadWrite);
            XpsDocumentWriter xps_doc_writer = XpsDocument.CreateXpsDocumentWriter(xps_document);
            xps_doc_writer.Write(m_page.Content as Visual);
            xps_document.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Close();
        }
    }
}
