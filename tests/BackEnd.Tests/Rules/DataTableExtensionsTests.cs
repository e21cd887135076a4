/*
 * Tests the DataRow GetValue extensions on one row with an int Id of 7 and a null Name: conversion
 * to the asked type, lookup by name or index, and how the safety options treat missing columns.
 */
using System.Data;
using LANLADOR.Database.Abstractions.Extensions;
using static LANLADOR.Database.Abstractions.Extensions.DataTableExtensions;

namespace BackEnd.Tests.Rules;

public class DataTableExtensionsTests
{
    private static DataRow Row()
    {
        var table = new DataTable();
        table.Columns.Add("Id", typeof(int));
        table.Columns.Add("Name", typeof(string));
        return table.Rows.Add(7, DBNull.Value);
    }

    [Fact]
    public void Values_are_read_by_name_ignoring_case_and_by_index_converted_to_the_asked_type()
    {
        var row = Row();

        // "ID" matches the Id column despite case and the int widens to long; index 0 gives the
        // same 7 as text.
        Assert.Equal(7L, row.GetValue<long>("ID"));
        Assert.Equal("7", row.GetValue<string>(0));
    }

    [Fact]
    public void Missing_columns_and_null_cells_give_the_default()
    {
        var row = Row();

        Assert.Null(row.GetValue<string>("Name"));
        Assert.Equal(0, row.GetValue<int>("Missing"));
        Assert.Equal(0, row.GetValue<int>(5, GetValueSafetyOptions.ColumnExist));
    }

    [Fact]
    public void Without_the_column_check_a_missing_column_throws()
    {
        var row = Row();

        // With GetValueSafetyOptions.None or columnExists false a missing column is not caught: an
        // unknown name throws ArgumentException and index 5 throws IndexOutOfRangeException.
        Assert.Throws<ArgumentException>(() => row.GetValue<int>("Missing", GetValueSafetyOptions.None));
        Assert.Throws<IndexOutOfRangeException>(() => row.GetValue<int>(5, columnExists: false));
    }
}
