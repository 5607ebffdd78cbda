/*
 * Plain carriers for grid data with no logic of their own. DataTableParams and its report subclass
 * take the shape a DataTables grid posts. PaginationDto and ReportPaginationDto hold the page,
 * sort, search and date values in the form the data layer takes.
 */
using System;
using System.Collections.Generic;
using ADSelfServicePortal.Models;

namespace DAT.Common.Models
{
    /// <summary>
    /// Paging, sorting and search values that the grids hand to the data layer.
    /// </summary>
    public class PaginationDto
    {
        public int PageSize { get; set; }
        public int StartPage { get; set; }
        public string SortField { get; set; }
        public string SortOrder { get; set; }
        public string SearchValue { get; set; }
        /// <summary>
        /// Unlike DataTableParams, these dates are already DateTime values, not strings.
        /// </summary>
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    /// <summary>
    /// Adds report filters that narrow the query to one domain controller, one user and one report
    /// kind.
    /// </summary>
    public class ReportPaginationDto : PaginationDto
    {
        public int DcId { get; set; }
        public int UserId { get; set; }
        public string Username { get; set; }
        public ReportType ReportType { get; set; }
    }

    /// <summary>
    /// The request a DataTables grid posts.
    /// </summary>
    public class DataTableParams
    {
        /// <summary>
        /// DataTables sends an increasing Draw counter with each request and expects it echoed
        /// back, so it can discard responses that arrive out of order.
        /// </summary>
        public int Draw { get; set; }
        /// <summary>
        /// Start is the zero-based row offset and Length the page size. DataTables sends -1 as
        /// Length when all rows are wanted.
        /// </summary>
        public int Start { get; set; }
        public int Length { get; set; }
        public List<DataOrder> Order { get; set; }
        public List<DataColumn> Columns { get; set; }
        public DataSearch Search { get; set; }
        /// <summary>
        /// The dates arrive as raw strings and have to be parsed before they can fill
        /// PaginationDto's DateTime fields.
        /// </summary>
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }

    public class ReportDataTableParams : DataTableParams
    {
        public int DcId { get; set; }
        public string Username { get; set; }
        public ReportType ReportType { get; set; }
    }

    public class DataOrder
    {
        /// <summary>
        /// Column is a zero-based index into Columns that names the sort column. Dir carries
        /// DataTables' "asc" or "desc".
        /// </summary>
        public int Column { get; set; }
        public string Dir { get; set; }
    }

    public class DataColumn
    {
        public string Name { get; set; }
    }

    public class DataSearch
    {
        public string Value { get; set; }
    }
}
