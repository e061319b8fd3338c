/*
 * Runs SQL script text against an open SqlConnection by cutting it into batches and sending each
 * one through ExecuteNonQuery. The string and file entry points all hand a stream to one of two
 * parsers. ExecuteSQLStreamSimple splits only on lines that read "go". ExecuteSQLStream also
 * splits on lines ending in ';', unless an IF, WHILE or identity-insert block is still open. Each
 * parser gathers lines in a buffer, sends the buffer at each boundary and sends any leftover at
 * the end. A failure is rethrown as the nested SqlException, carrying the line counter and the
 * batch text.
 */
using System;
using System.Data.SqlClient;
using System.IO;

namespace SqlExecutor
{
    public class SqlExecutor
    {
        public static int ExecuteSqlCmd(SqlConnection connection, String sql)
        {
            // A new command is built for every batch on the caller's connection, which ADO.NET
            // requires to be open already; the affected-row count it returns is ignored by the
            // parsers.
            return new SqlCommand(sql, connection).ExecuteNonQuery();
        }

        public static Boolean ExecuteSQL(SqlConnection connection, String sql)
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                // The text is written with the writer's default UTF-8 encoding. It must be flushed
                // into the memory stream and the stream rewound to 0, or the parser's reader would
                // see no data.
                StreamWriter writer = new StreamWriter(memStream);
                writer.Write(sql);
                writer.Flush();
                memStream.Position = 0;
                return ExecuteSQLStream(connection, memStream);
            }
        }

        public static Boolean ExecuteSQLFile(SqlConnection connection, String path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open))
            {
                return ExecuteSQLStream(connection, stream);
            }
        }

        public static Boolean ExecuteSQLFileSimple(SqlConnection connection, String path)
        {
            // The file is opened read-only here, while ExecuteSQLFile opens it with the FileStream
            // default access.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                return ExecuteSQLStreamSimple(connection, stream);
            }
        }

        public static Boolean ExecuteSQLStreamSimple(SqlConnection connection, FileStream stream)
        {
            try
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    String currentSQL = "";
                    int lineNumber = 0;
                    while (reader.Peek() >= 0)
                    {
                        String currentLine = reader.ReadLine();
                        lineNumber++;

                        // Trimming makes the "go" test ignore surrounding whitespace and lets
                        // blank lines be dropped, so batches hold only non-empty trimmed lines
                        // joined by "\n".
                        currentLine = currentLine.Trim();

                        if (currentLine.ToLower() == "go")
                        {
                            try
                            {
                                currentSQL = currentSQL.Trim();
                                if (currentSQL.Length > 0)
                                {
                                    ExecuteSqlCmd(connection, currentSQL);
                                }
                            }
                            catch (Exception e)
                            {
                                // Inside this class the name SqlException resolves to the nested
                                // type, not the SqlClient one. The reported line is the "go" line
                                // that closed the failing batch.
                                throw new SqlException("SQL error (line " + lineNumber + "): " + e.Message + "\nSQL: " + currentSQL);
                            }
                            finally
                            {
                                currentSQL = "";
                            }
                            continue;
                        }

                        if (currentLine.Length > 0)
                            currentSQL += "\n" + currentLine;
                    }

                    currentSQL = currentSQL.Trim();
                    if (currentSQL.Length > 0)
                    {
                        try
                        {
                            ExecuteSqlCmd(connection, currentSQL);
                        }
                        catch (Exception e)
                        {
                            throw new SqlException("SQL error (line " + lineNumber + "): " + e.Message + "\nSQL: " + currentSQL);
                        }
                    }
                }
            }
            catch (FileNotFoundException e)
            {
                throw new SqlException("Cannot open file: " + e.Message);
            }

            // True is the only return value; any failed batch ends the method by throwing instead.
            return true;
        }

        public static Boolean ExecuteSQLStream(SqlConnection connection, Stream stream)
        {
            try
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    String currentSQL = "";
                    String closeExpression = "";
                    int lineNumber = 0;
                    while (reader.Peek() >= 0)
                    {
                        String currentLine = reader.ReadLine();
                        lineNumber++;

                        // The tests run on the untrimmed line, so only keywords at column 0 open
                        // or close a block. For example, after "IF @x > 0", "BEGIN" and "  SET @a
                        // = 1;", the ';' does not split because closeExpression is "end". Then
                        // "END;" clears it before the split test below, so the whole block runs as
                        // one batch.
                        if (closeExpression.Length == 0 && currentLine.ToLower().StartsWith("set identity_insert"))
                        {
                            // set identity_insert TableName ON/OFF
                            // Could be put on a single line without close expression
                            closeExpression = "set identity_insert";
                        }
                        else if (closeExpression.Length == 0 && currentLine.ToLower().StartsWith("while "))
                        {
                            closeExpression = "end";
                        }
                        else if (closeExpression.Length == 0 && currentLine.ToLower().StartsWith("if "))
                        {
                            closeExpression = "end";
                        }
                        else if (closeExpression.Length > 0 && currentLine.ToLower().StartsWith(closeExpression))
                        {
                            closeExpression = "";
                        }

                        currentLine = currentLine.Trim();

                        // On go or statement end ';' 
                        if (currentLine.ToLower() == "go" || (currentLine.EndsWith(";") && closeExpression.Length == 0))
                        {
                            // A "go" line forces a split even inside an unclosed block. Because
                            // currentLine still holds "go", it gets appended to the new buffer
                            // below, which is why the leading "go" is stripped before each
                            // execution.
                            if (currentLine.ToLower() == "go")
                            {
                                closeExpression = "";
                            }
                            else
                            {
                                // Did not found "go" instead if found ';'
                                currentSQL += "\n" + currentLine;
                                // The ';' line is already in the buffer, so it is blanked to keep
                                // it from being appended a second time after the batch runs.
                                currentLine = "";
                            }

                            try
                            {
                                currentSQL = currentSQL.TrimStart();
                                // This removes the "go" left over from the previous boundary line.
                                // The check only looks at the first two letters, so any batch text
                                // that starts with "go" loses them.
                                if (currentSQL.ToLower().StartsWith("go"))
                                {
                                    currentSQL = currentSQL.Substring(2);
                                }
                                currentSQL = currentSQL.Trim();
                                if (currentSQL.Length > 0)
                                {
                                    ExecuteSqlCmd(connection, currentSQL);
                                }
                            }
                            catch (Exception e)
                            {
                                throw new SqlException("SQL error (line " + lineNumber + "): " + e.Message + "\nSQL: " + currentSQL);
                            }

                            currentSQL = "";
                        }

                        if (currentLine.Length > 0)
                            currentSQL += "\n" + currentLine;
                    }

                    // the last statement may have neither go nor ';' after it
                    currentSQL = currentSQL.TrimStart();
                    // The final batch may begin with a "go" carried over from the last boundary
                    // line, so it gets the same stripping before it is sent.
                    if (currentSQL.ToLower().StartsWith("go"))
                    {
                        currentSQL = currentSQL.Substring(2);
                    }
                    currentSQL = currentSQL.Trim();
                    if (currentSQL.Length > 0)
                    {
                        try
                        {
                            ExecuteSqlCmd(connection, currentSQL);
                        }
                        catch (Exception e)
                        {
                            throw new SqlException("SQL error (line " + lineNumber + "): " + e.Message + "\nSQL: " + currentSQL);
                        }
                    }
                }
            }
            catch (FileNotFoundException e)
            {
                // Only FileNotFoundException is translated here. Other read errors from the reader
                // pass up unchanged, and failed batches have already been wrapped above.
                throw new SqlException("Cannot open file: " + e.Message);
            }

            return true;
        }

        /// <summary>
        /// The exception holds only a message string, so callers get the line number and SQL text
        /// as part of Message.
        /// </summary>
        public class SqlException : Exception
        {
            public SqlException(String txt) : base(txt) { }
        }
    }
}
