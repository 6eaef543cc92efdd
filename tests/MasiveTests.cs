/*
 * Exercises the masive template and file services against a live database seeded through
 * Support.Sql. The static constructor runs once per test class and rebuilds masive M1 with three
 * detail rows, one of which names a SQL function plus a JSON parameter object. Every test depends
 * on that seed.
 */
using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Xunit;
using static domain.files.Tests.Support;

namespace domain.files.Tests
{
    public class MasiveTests
    {
        static MasiveTests()
        {
            Sql("DELETE FROM masivo_detalle WHERE c_masivo = 'M1'");
            // The function joins its two arguments with a dash, so the LOCAL sheet's expected
            // "E9-A" shows the seeded "Empresa" value being replaced by the company code given to
            // DownloadTemplate.
            Sql("CREATE OR REPLACE FUNCTION test_locales(empresa varchar, tipo varchar) RETURNS TABLE (codigo varchar, local varchar) AS "
                + "$$ SELECT empresa || '-' || tipo, 'Local ' || tipo $$ LANGUAGE sql");
            Sql("INSERT INTO masivo_detalle VALUES ('M1', 'NOMBRE', '*', NULL, NULL), ('M1', 'LOCAL', '*', 'test_locales', '{\"empresa\": \"Empresa\", \"tipo\": \"A\"}'), "
                + "('M1', 'BAJA', 'X', NULL, NULL)");
        }

        [Fact]
        public void DownloadTemplateBuildsTheDataSheetAndOneSheetPerScriptColumn()
        {
            var result = ServiceMasive.DownloadTemplate("M1", "carga.xlsx", "E9");

            Assert.Equal("carga.xlsx", result.nameFile);
            using (var workbook = new XLWorkbook(result.GetStream()))
            {
                var data = workbook.Worksheet("Data");
                // BAJA was seeded with 'X' instead of '*' and is expected to be left out of the
                // Data header row.
                Assert.Equal(new[] { "NOMBRE", "LOCAL" }, data.Row(1).CellsUsed().Select(c => c.GetString()));
                var locales = workbook.Worksheet("LOCAL");
                Assert.Equal("E9-A", locales.Cell(2, 1).GetString());
                Assert.Equal("Local A", locales.Cell(2, 2).GetString());
            }
            // An unknown masive code is expected to raise a plain Exception carrying this message.
            Assert.Equal("El masivo que intenta recuperar no existe.", Assert.Throws<Exception>(() => ServiceMasive.DownloadTemplate("NOEXISTE")).Message);
        }

        [Fact]
        public void ProcessTemplateMarksTheProcessStarted()
        {
            // Two processes share P1 and M1 and differ only by company, so the test can check that
            // just E1 is updated.
            Sql("DELETE FROM masivo_proceso; INSERT INTO masivo_proceso VALUES ('E1', 'P1', 'M1', 'C', NULL), ('E2', 'P1', 'M1', 'C', NULL)");

            ServiceMasive.ProcessTemplate("E1", "P1");

            var rows = Sql("SELECT c_empresa, ind_estado, fec_ini_proceso FROM masivo_proceso ORDER BY c_empresa");
            Assert.Equal("P", rows[0]["ind_estado"]);
            Assert.IsType<DateTime>(rows[0]["fec_ini_proceso"]);
            Assert.Equal("C", rows[1]["ind_estado"]);
        }

        [Fact]
        public void MasiveFilesRegistersTheStagedFiles()
        {
            Sql("DELETE FROM w_archivo WHERE nombre_archivo IN ('uno.txt', 'dos.txt')");
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[] { 4, 5 });
            var files = new MasiveFiles();
            files.AddFile(new byte[] { 1, 2, 3 }, "uno.txt", "primero");
            // The two overloads take raw bytes with a description, or a file path; tamanio is
            // expected to be 3 and 2 bytes.
            files.AddFile(path, "dos.txt");

            Assert.True(files.SaveFiles());
            Assert.True(files.ProcessFiles());

            var names = Sql("SELECT nombre_archivo, tamanio FROM w_archivo WHERE nombre_archivo IN ('uno.txt', 'dos.txt') ORDER BY nombre_archivo");
            Assert.Equal(new object[] { "dos.txt", 2, "uno.txt", 3 }, names.SelectMany(r => new[] { r["nombre_archivo"], r["tamanio"] }));
            files.CleanFiles();
            // CleanFiles is expected to empty the w_archivo_masivo staging table.
            Assert.Empty(Sql("SELECT * FROM w_archivo_masivo"));
            // A new instance with no files added is expected to make SaveFiles return false.
            Assert.False(new MasiveFiles().SaveFiles());
        }
    }
}
