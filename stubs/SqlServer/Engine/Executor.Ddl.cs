// Stand-in for SQL Server: DDL of the T-SQL engine: CREATE DATABASE, CREATE/DROP SCHEMA, CREATE/ALTER/DROP TABLE and
// CREATE/DROP INDEX; what runs inside a transaction is undone by its rollback.
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

internal sealed partial class Executor
{
    private void ExecuteDdl(TSqlStatement statement)
    {
        switch (statement)
        {
            case CreateSchemaStatement create: CreateSchema(create); break;
            case CreateTableStatement create: CreateTable(create); break;
            case CreateIndexStatement create: CreateIndex(create); break;
            case AlterTableAddTableElementStatement alter: AlterTableAdd(alter); break;
            case AlterTableDropTableElementStatement alter: AlterTableDrop(alter); break;
            case AlterTableAlterColumnStatement alter: AlterColumn(alter); break;
            // This only checks that the table exists, so NOCHECK and CHECK CONSTRAINT change
            // nothing in this stub. SQL Server disables or re-enables the named constraints.
            case AlterTableConstraintModificationStatement alter: ResolveTable(alter.SchemaObjectName); break;
            case DropTableStatement drop: DropTables(drop); break;
            case DropIndexStatement drop: DropIndexes(drop); break;
            case DropSchemaStatement drop: DropSchema(drop); break;
            case CreateDatabaseStatement create: CreateDatabase(create); break;
            case AlterDatabaseSetStatement alter: AlterDatabase(alter); break;
            case AlterDatabaseModifyFileStatement modify: AlterDatabaseFiles(modify.DatabaseName, [modify.FileDeclaration], add: false, log: false); break;
            case AlterDatabaseAddFileStatement add: AlterDatabaseFiles(add.DatabaseName, add.FileDeclarations, add: true, log: add.IsLog); break;
            default:
                throw SqlError.NotSupported(statement.GetType().Name.Replace("Statement", ""));
        }
    }

    private void CreateSchema(CreateSchemaStatement statement)
    {
        var db = CurrentDatabase;
        var name = statement.Name.Value;
        if (db.FindSchema(name) is not null) throw SqlError.ObjectExists(name);
        var schema = db.AddSchema(name);
        Session.Undo.Add(() => db.Schemas.Remove(schema.Name));
        if (statement.StatementList is { } list)
            foreach (var inner in list.Statements) Execute(inner);
    }

    private Schema SchemaOf(SchemaObjectName name)
    {
        var db = DatabaseOf(name);
        var schemaName = name.SchemaIdentifier?.Value is { Length: > 0 } s ? s : "dbo";
        return db.FindSchema(schemaName)
            ?? throw new SqlError(2760, 16, $"The specified schema name \"{schemaName}\" either does not exist or you do not have permission to use it.", ErrorScope.Statement);
    }

    private void CreateTable(CreateTableStatement statement)
    {
        var name = statement.SchemaObjectName;
        // Temporary tables (#name) are refused here, while SQL Server creates them in tempdb.
        if (name.BaseIdentifier.Value.StartsWith('#')) throw SqlError.NotSupported("temporary tables");
        var schema = SchemaOf(name);
        if (schema.Tables.ContainsKey(name.BaseIdentifier.Value)) throw SqlError.ObjectExists(Display(name));
        var table = BuildTable(name.BaseIdentifier.Value, schema, schema.Database.NewObjectId(), statement.Definition);
        schema.Tables[table.Name] = table;
        Session.Undo.Add(() => schema.Tables.Remove(table.Name));
    }

    /// <summary>A table (or table variable, without schema) from its definition: columns, identity, defaults, keys,
    /// unique constraints, checks and inline indexes. Foreign keys are accepted and not enforced.</summary>
    private Table BuildTable(string name, Schema? schema, int objectId, TableDefinition definition)
    {
        var columns = new List<Column>();
        foreach (var definitionColumn in definition.ColumnDefinitions)
        {
            var column = BuildColumn(definitionColumn);
            if (columns.Any(c => c.Name.Equals(column.Name, StringComparison.OrdinalIgnoreCase)))
                throw new SqlError(2705, 16, $"Column names in each table must be unique. Column name '{column.Name}' in table '{name}' is specified more than once.", ErrorScope.Statement, 3);
            columns.Add(column);
        }
        var table = new Table(name, schema, objectId, columns);
        foreach (var definitionColumn in definition.ColumnDefinitions)
            foreach (var constraint in definitionColumn.Constraints)
                AddConstraint(table, constraint, definitionColumn.ColumnIdentifier.Value);
        foreach (var constraint in definition.TableConstraints) AddConstraint(table, constraint, null);
        foreach (var index in definition.Indexes)
            AddIndex(table, index.Name.Value, index.Columns, index.Unique, index.IndexType?.IndexTypeKind == IndexTypeKind.Clustered, index.FilterPredicate, index.IncludeColumns);
        return table;
    }

    private Column BuildColumn(ColumnDefinition definition)
    {
        if (definition.DataType is null) throw SqlError.NotSupported("computed columns");
        var column = new Column(definition.ColumnIdentifier.Value, SqlTypes.FromReference(definition.DataType))
        {
            IsRowVersion = definition.DataType is SqlDataTypeReference { SqlDataTypeOption: SqlDataTypeOption.Rowversion or SqlDataTypeOption.Timestamp },
        };
        if (definition.IdentityOptions is { } identity)
        {
            var ctx = new Ctx(this);
            column.IdentitySeed = identity.IdentitySeed is null ? 1 : (long)SqlTypes.Convert(Eval(identity.IdentitySeed, ctx), SqlTypes.BigInt)!;
            column.IdentityIncrement = identity.IdentityIncrement is null ? 1 : (long)SqlTypes.Convert(Eval(identity.IdentityIncrement, ctx), SqlTypes.BigInt)!;
            column.Nullable = false;
        }
        if (definition.DefaultConstraint is { } defaultConstraint)
        {
            column.Default = defaultConstraint.Expression;
            column.DefaultName = defaultConstraint.ConstraintIdentifier?.Value;
        }
        foreach (var nullable in definition.Constraints.OfType<NullableConstraintDefinition>()) column.Nullable = nullable.Nullable && !column.IsIdentity;
        return column;
    }

    private void AddConstraint(Table table, ConstraintDefinition constraint, string? column)
    {
        var name = constraint.ConstraintIdentifier?.Value;
        switch (constraint)
        {
            case NullableConstraintDefinition:
            case ForeignKeyConstraintDefinition:
                break;
            case UniqueConstraintDefinition unique:
                {
                    var columns = unique.Columns.Count > 0
                        ? unique.Columns.Select(c => c.Column.MultiPartIdentifier.Identifiers[^1].Value).ToList()
                        : [column!];
                    var indexes = columns.Select(c => ColumnIndex(table, c)).ToArray();
                    if (unique.IsPrimaryKey)
                    {
                        if (table.Indexes.Any(i => i.PrimaryKey))
                            throw new SqlError(8110, 16, $"Cannot add multiple PRIMARY KEY constraints to table '{table.Name}'.", ErrorScope.Statement);
                        foreach (var i in indexes)
                        {
                            // A key column is made NOT NULL unless a stored row holds NULL. SQL
                            // Server instead raises 8111 for ALTER TABLE ADD PRIMARY KEY on any
                            // column declared nullable, even when the table is empty.
                            if (table.Columns[i].Nullable && table.Rows.Any(r => r[i] is null))
                                throw new SqlError(8111, 16, $"Cannot define PRIMARY KEY constraint on nullable column in table '{table.Name}'.", ErrorScope.Statement);
                            table.Columns[i].Nullable = false;
                        }
                    }
                    var prefix = unique.IsPrimaryKey ? "PK" : "UQ";
                    var constraintName = name ?? Table.NewConstraintName(prefix, table.Name, table.ObjectId + table.Indexes.Count);
                    EnsureNewConstraintName(table, constraintName);
                    var index = new TableIndex(constraintName, indexes, true, unique.IsPrimaryKey, true, unique.Clustered ?? unique.IsPrimaryKey);
                    BuildKeys(table, index);
                    table.Indexes.Add(index);
                    break;
                }
            case CheckConstraintDefinition check:
                {
                    var checkName = name ?? Table.NewConstraintName("CK", table.Name, table.ObjectId + table.Checks.Count + 64);
                    EnsureNewConstraintName(table, checkName);
                    var test = RowPredicate(table, check.CheckCondition);
                    // Existing rows are always checked here. A WITH NOCHECK on ALTER TABLE, which
                    // makes SQL Server skip them and mark the constraint untrusted, is not read.
                    if (table.Rows.Any(r => test(r) == false))
                        throw new SqlError(547, 16, $"The ALTER TABLE statement conflicted with the CHECK constraint \"{checkName}\". The conflict occurred in database \"{table.Schema?.Database.Name}\", table \"{table.QualifiedName}\".");
                    table.Checks.Add(new CheckConstraint(checkName, check.CheckCondition, test));
                    break;
                }
            case DefaultConstraintDefinition defaultConstraint:
                {
                    var target = table.Columns[ColumnIndex(table, defaultConstraint.Column?.Value ?? column!)];
                    // A DEFAULT replaces any default the column already has, where SQL Server
                    // raises an error because one is already bound. Its name is also not checked
                    // against other constraint names, as SQL Server does.
                    target.Default = defaultConstraint.Expression;
                    target.DefaultName = name ?? Table.NewConstraintName("DF", table.Name, table.ObjectId + 128);
                    break;
                }
            default:
                throw SqlError.NotSupported(constraint.GetType().Name);
        }
    }

    private void EnsureNewConstraintName(Table table, string name)
    {
        var db = table.Schema?.Database;
        var taken = table.Indexes.Any(i => i.IsConstraint && i.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            || table.Checks.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            || (db is not null && db.Schemas.Values.SelectMany(s => s.Tables.Values).Any(t => t != table
                && (t.Indexes.Any(i => i.IsConstraint && i.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) || t.Checks.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))));
        if (taken) throw SqlError.ObjectExists(name);
    }

    private static int ColumnIndex(Table table, string name)
    {
        var index = table.FindColumn(name);
        return index >= 0 ? index : throw new SqlError(1911, 16, $"Column name '{name}' does not exist in the target table or view.", ErrorScope.Statement);
    }

    /// <summary>A test of a predicate over one row of the table (for CHECK constraints and filtered indexes).</summary>
    private Func<object?[], bool?> RowPredicate(Table table, BooleanExpression predicate)
    {
        var evaluator = new Executor(Session, CancellationToken.None);
        var scope = new RowScope([new Binding(table.Name, table.Columns, false) { Table = table }]);
        return row => evaluator.Test(predicate, new Ctx(evaluator, scope, [row]));
    }

    private void AddIndex(Table table, string name, IList<ColumnWithSortOrder> columns, bool unique, bool clustered, BooleanExpression? filter,
        IList<ColumnReferenceExpression> include)
    {
        if (table.Indexes.Any(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new SqlError(1913, 16, $"The operation failed because an index or statistics with name '{name}' already exists on table '{table.QualifiedName}'.", ErrorScope.Statement);
        var indexes = columns.Select(c => ColumnIndex(table, c.Column.MultiPartIdentifier.Identifiers[^1].Value)).ToArray();
        var index = new TableIndex(name, indexes, unique, false, false, clustered)
        {
            Filter = filter,
            Descending = columns.Select(c => c.SortOrder == SortOrder.Descending).ToArray(),
            Included = include.Select(c => ColumnIndex(table, c.MultiPartIdentifier.Identifiers[^1].Value)).ToArray(),
        };
        if (filter is not null)
        {
            var test = RowPredicate(table, filter);
            index.FilterTest = row => test(row) == true;
        }
        if (unique)
        {
            foreach (var row in table.Rows.Where(index.Covers))
                if (!index.Keys.TryAdd(index.KeyOf(row), row))
                    throw new SqlError(1505, 16, $"The CREATE UNIQUE INDEX statement terminated because a duplicate key was found for the object name '{table.QualifiedName}' and the index name '{name}'. The duplicate key value is {Table.FormatKey(index.KeyOf(row))}.");
        }
        table.Indexes.Add(index);
    }

    private void BuildKeys(Table table, TableIndex index)
    {
        index.Keys.Clear();
        foreach (var row in table.Rows.Where(index.Covers))
            if (!index.Keys.TryAdd(index.KeyOf(row), row))
                throw new SqlError(1505, 16, $"The CREATE UNIQUE INDEX statement terminated because a duplicate key was found for the object name '{table.QualifiedName}' and the index name '{index.Name}'. The duplicate key value is {Table.FormatKey(index.KeyOf(row))}.");
    }

    private void CreateIndex(CreateIndexStatement statement)
    {
        var table = FindTable(statement.OnName)
            ?? throw new SqlError(1088, 16, $"Cannot find the object \"{Display(statement.OnName)}\" because it does not exist or you do not have permissions.", ErrorScope.Statement, 12);
        AddIndex(table, statement.Name.Value, statement.Columns, statement.Unique, statement.Clustered == true, statement.FilterPredicate, statement.IncludeColumns);
        var index = table.Indexes[^1];
        Session.Undo.Add(() => table.Indexes.Remove(index));
    }

    /// <summary>Saves a table's shape and rows before an ALTER so a rollback can put them back.</summary>
    private void SaveForUndo(Table table)
    {
        var columns = table.Columns.Select(c => c.Clone()).ToList();
        var rows = table.Rows;
        var indexes = table.Indexes.Select(i => (Index: i, Columns: i.Columns)).ToList();
        var checks = table.Checks.ToList();
        table.Rows = rows.ToList();
        Session.Undo.Add(() =>
        {
            table.SetColumns(columns);
            table.Rows = rows;
            table.Indexes.Clear();
            foreach (var (index, indexColumns) in indexes)
            {
                index.Columns = indexColumns;
                table.Indexes.Add(index);
            }
            table.Checks.Clear();
            table.Checks.AddRange(checks);
            RearmTests(table);
        });
    }

    /// <summary>After the columns changed: rebuilds the row tests and the keys of every index.</summary>
    private void RearmTests(Table table)
    {
        table.Version++;
        foreach (var index in table.Indexes)
        {
            if (index.Filter is { } filter)
            {
                var test = RowPredicate(table, filter);
                index.FilterTest = row => test(row) == true;
            }
            if (index.Unique) BuildKeys(table, index);
        }
        for (var i = 0; i < table.Checks.Count; i++)
            table.Checks[i] = table.Checks[i] with { Test = RowPredicate(table, table.Checks[i].Predicate) };
    }

    private void AlterTableAdd(AlterTableAddTableElementStatement statement)
    {
        var table = ResolveTable(statement.SchemaObjectName);
        SaveForUndo(table);
        var definition = statement.Definition;
        if (definition.ColumnDefinitions.Count > 0)
        {
            var columns = table.Columns.ToList();
            var added = new List<Column>();
            foreach (var columnDefinition in definition.ColumnDefinitions)
            {
                var column = BuildColumn(columnDefinition);
                if (columns.Any(c => c.Name.Equals(column.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new SqlError(2705, 16, $"Column names in each table must be unique. Column name '{column.Name}' in table '{table.QualifiedName}' is specified more than once.", ErrorScope.Statement, 3);
                if (!column.Nullable && column.Default is null && !column.IsIdentity && table.Rows.Count > 0)
                    throw new SqlError(4901, 16, $"ALTER TABLE only allows columns to be added that can contain nulls, or have a DEFAULT definition specified, or the column being added is an identity or timestamp column, or alternatively if none of the previous conditions are satisfied the table must be empty to allow addition of this column. Column '{column.Name}' cannot be added to non-empty table '{table.Name}' because it does not satisfy these conditions.");
                columns.Add(column);
                added.Add(column);
            }
            var width = columns.Count;
            // Existing rows get a value only for NOT NULL columns with a DEFAULT and for identity
            // columns. A nullable column with a DEFAULT stays NULL even under WITH VALUES, and a
            // rowversion column gets no value, or, if declared NOT NULL, fails with 4901 on a
            // non-empty table. SQL Server fills both.
            var fill = added.Select(c => !c.Nullable && c.Default is not null || c.IsIdentity ? c : null).ToList();
            var newRows = new List<object?[]>();
            foreach (var row in table.Rows)
            {
                var wider = new object?[width];
                row.CopyTo(wider, 0);
                for (var i = 0; i < added.Count; i++)
                {
                    if (fill[i] is not { } column) continue;
                    if (column.IsIdentity)
                    {
                        var next = table.IdentityCurrent is { } current ? current + column.IdentityIncrement : column.IdentitySeed!.Value;
                        table.IdentityCurrent = next;
                        wider[row.Length + i] = SqlTypes.Convert(next, column.Type);
                    }
                    else wider[row.Length + i] = SqlTypes.Convert(Eval(column.Default!, new Ctx(this)), column.Type, forStore: true);
                }
                newRows.Add(wider);
            }
            table.SetColumns(columns);
            table.Rows = newRows;
            RearmTests(table);
            foreach (var (columnDefinition, column) in definition.ColumnDefinitions.Zip(added))
                foreach (var constraint in columnDefinition.Constraints) AddConstraint(table, constraint, column.Name);
        }
        foreach (var constraint in definition.TableConstraints) AddConstraint(table, constraint, null);
    }

    /// <summary>ALTER COLUMN to a new type and nullability: every stored value is converted as an UPDATE would store it.</summary>
    private void AlterColumn(AlterTableAlterColumnStatement statement)
    {
        var table = ResolveTable(statement.SchemaObjectName);
        var index = ColumnIndex(table, statement.ColumnIdentifier.Value);
        if (statement.DataType is null) throw SqlError.NotSupported(statement.AlterTableAlterColumnOption.ToString());
        SaveForUndo(table);
        var column = table.Columns[index].Clone();
        column.Type = SqlTypes.FromReference(statement.DataType);
        column.Nullable = statement.AlterTableAlterColumnOption != AlterTableAlterColumnOption.NotNull && !column.IsIdentity;
        var rows = table.Rows.Select(r => (object?[])r.Clone()).ToList();
        foreach (var row in rows)
        {
            row[index] = SqlTypes.Convert(row[index], column.Type, forStore: true);
            if (row[index] is null && !column.Nullable)
                throw new SqlError(515, 16, $"Cannot insert the value NULL into column '{column.Name}', table '{TableDisplayName(table)}'; column does not allow nulls. UPDATE fails.", ErrorScope.Statement, 2);
        }
        var columns = table.Columns.ToList();
        columns[index] = column;
        table.SetColumns(columns);
        table.Rows = rows;
        RearmTests(table);
    }

    private void AlterTableDrop(AlterTableDropTableElementStatement statement)
    {
        var table = ResolveTable(statement.SchemaObjectName);
        SaveForUndo(table);
        foreach (var element in statement.AlterTableDropTableElements)
        {
            var name = element.Name.Value;
            if (element.TableElementType == TableElementType.Column)
            {
                var index = table.FindColumn(name);
                if (index < 0)
                {
                    if (element.IsIfExists) continue;
                    throw new SqlError(4924, 16, $"ALTER TABLE DROP COLUMN failed because column '{name}' does not exist in table '{table.Name}'.");
                }
                // Only indexes, including key and unique constraints, block the drop. A DEFAULT or
                // CHECK constraint on the column does not block it here, while SQL Server raises
                // 5074 for those too.
                if (table.Indexes.FirstOrDefault(i => i.Columns.Contains(index)) is { } dependent)
                    throw new SqlError(5074, 16, $"The {(dependent.IsConstraint ? "object" : "index")} '{dependent.Name}' is dependent on column '{name}'.");
                var columns = table.Columns.Where((_, i) => i != index).ToList();
                table.Rows = table.Rows.Select(r => r.Where((_, i) => i != index).ToArray()).ToList();
                foreach (var i in table.Indexes) i.Columns = i.Columns.Select(c => c > index ? c - 1 : c).ToArray();
                table.SetColumns(columns);
                RearmTests(table);
                continue;
            }
            var removed = table.Indexes.RemoveAll(i => i.IsConstraint && i.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                + table.Checks.RemoveAll(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            foreach (var column in table.Columns.Where(c => c.DefaultName?.Equals(name, StringComparison.OrdinalIgnoreCase) == true))
            {
                column.Default = null;
                column.DefaultName = null;
                removed++;
            }
            if (removed == 0 && !element.IsIfExists)
                throw new SqlError(3728, 16, $"'{name}' is not a constraint.");
        }
    }

    private void DropTables(DropTableStatement statement)
    {
        foreach (var name in statement.Objects)
        {
            var table = FindTable(name);
            if (table is null)
            {
                if (statement.IsIfExists) continue;
                throw new SqlError(3701, 11, $"Cannot drop the table '{Display(name)}', because it does not exist or you do not have permission.", ErrorScope.Statement, 5);
            }
            var schema = table.Schema!;
            schema.Tables.Remove(table.Name);
            Session.Undo.Add(() => schema.Tables[table.Name] = table);
        }
    }

    private void DropIndexes(DropIndexStatement statement)
    {
        foreach (var clause in statement.DropIndexClauses)
        {
            var (indexName, tableName) = clause switch
            {
                DropIndexClause c => (c.Index.Value, c.Object),
                BackwardsCompatibleDropIndexClause b => (b.Index.ChildIdentifier.Value, new SchemaObjectName
                {
                    Identifiers = { b.Index.SchemaIdentifier ?? new Identifier { Value = "dbo" }, b.Index.BaseIdentifier },
                }),
                _ => throw SqlError.NotSupported(clause.GetType().Name),
            };
            var table = FindTable(tableName);
            // Indexes behind PRIMARY KEY or UNIQUE constraints are not matched, so dropping one
            // reports 3701 here. SQL Server refuses it with a message that the index enforces the
            // constraint.
            var index = table?.Indexes.FirstOrDefault(i => !i.IsConstraint && i.Name.Equals(indexName, StringComparison.OrdinalIgnoreCase));
            if (table is null || index is null)
            {
                if (statement.IsIfExists) continue;
                throw new SqlError(3701, 11, $"Cannot drop the index '{Display(tableName)}.{indexName}', because it does not exist or you do not have permission.", ErrorScope.Statement, 7);
            }
            table.Indexes.Remove(index);
            Session.Undo.Add(() => table.Indexes.Add(index));
        }
    }

    private void DropSchema(DropSchemaStatement statement)
    {
        var db = CurrentDatabase;
        var name = statement.Schema.BaseIdentifier.Value;
        var schema = db.FindSchema(name);
        if (schema is null)
        {
            if (statement.IsIfExists) return;
            throw new SqlError(3701, 11, $"Cannot drop the schema '{name}', because it does not exist or you do not have permission.", ErrorScope.Statement, 14);
        }
        if (schema.Tables.Count > 0)
            throw new SqlError(3729, 16, $"Cannot drop schema '{name}' because it is being referenced by object '{schema.Tables.Keys.First()}'.");
        db.Schemas.Remove(schema.Name);
        Session.Undo.Add(() => db.Schemas[schema.Name] = schema);
    }
}
