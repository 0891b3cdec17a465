/*
 * Tests model import in two ways. One runs a full round trip through MainWindow with a scripted
 * file dialog. The others call ImportAssetFiles.Collect directly on model files written into
 * temporary folders. Together they pin down the discovery order of dependencies and their paths
 * relative to the model's folder, covering OBJ material libraries and textures, glTF URIs, USDA
 * asset paths, and the refusal of paths outside the model folder or missing files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class ImportModelTests
{
    private static string[] Paths(List<Dictionary<string, object>> dependencies)
    {
        return dependencies.Select(d => (string)d["path"]).ToArray();
    }

    [Fact]
    public void ImportModelReplyCarriesTheChosenModelAndItsDependencies()
    {
        using (var folders = new TempFolders())
        {
            var model = folders.File("model/chair.obj", "mtllib chair.mtl\nv 0 0 0\n");
            folders.File("model/chair.mtl", "newmtl wood\nmap_Kd wood.png\n");
            folders.File("model/wood.png", "png");
            Ui.WithWindow(async (window, posted) =>
            {
                // The scripted dialog answers with the model path, as if the user had chosen it.
                Ui.AnswerFileDialog(model);
                window.Receive(Ui.Json("type", "drabetro-import-model", "requestId", "import-1"));
                await Ui.Until(() => posted.Count == 1);
                var result = (Dictionary<string, object>)posted[0]["result"];
                Assert.Equal("chair.obj", result["name"]);
                Assert.Equal("mtllib chair.mtl\nv 0 0 0\n", Encoding.UTF8.GetString(Convert.FromBase64String((string)result["base64"])));
                var dependencies = ((object[])result["dependencies"]).Cast<Dictionary<string, object>>().ToList();
                // The library comes before the texture it names, and both are relative to the
                // folder of chair.obj.
                Assert.Equal(new[] { "chair.mtl", "wood.png" }, Paths(dependencies));
                Assert.Equal("png", Encoding.UTF8.GetString(Convert.FromBase64String((string)dependencies[1]["base64"])));
            });
        }
    }

    [Fact]
    public void ObjMaterialTexturesAreFoundPastOptionsQuotesSpacesAndNestedFolders()
    {
        using (var folders = new TempFolders())
        {
            // One mtllib line names two libraries: a quoted path containing a space, then a plain
            // name.
            var model = folders.File("m/scene.obj", "mtllib \"mats/my scene.mtl\" base.mtl\n");
            folders.File("m/base.mtl", "newmtl base\n");
            // Expected results show that option flags and their numbers, such as -o 1 2, are
            // skipped, that the unquoted rest "tex/wood grain.png" is one name, and that it
            // resolves from the folder of the .mtl file.
            folders.File("m/mats/my scene.mtl", "map_Kd -o 1 2 -s 1 1 1 -bm 0.5 tex/wood grain.png\n"
                + "bump \"tex/bumpy.png\"\ndisp -mm 0 1 height.png\nKd 1 1 1\n");
            foreach (var texture in new[] { "m/mats/tex/wood grain.png", "m/mats/tex/bumpy.png", "m/mats/height.png" }) folders.File(texture, "t");
            Assert.Equal(new[] { "mats/my scene.mtl", "base.mtl", "mats/tex/wood grain.png", "mats/tex/bumpy.png", "mats/height.png" },
                Paths(ImportAssetFiles.Collect(model, File.ReadAllBytes(model))));
        }
    }

    [Fact]
    public void GltfUrisArePercentDecodedAndDataUrisNeedNoFile()
    {
        using (var folders = new TempFolders())
        {
            // The data URI and the image referenced only by bufferView need no file, and
            // "a%20b.bin" is expected as "a b.bin".
            var model = folders.File("g/a.gltf", "{\"buffers\":[{\"uri\":\"data:application/octet-stream;base64,AAAA\"},{\"uri\":\"a%20b.bin\"}],"
                + "\"images\":[{\"uri\":\"img/c.png\"},{\"bufferView\":0}]}");
            folders.File("g/a b.bin", "b");
            folders.File("g/img/c.png", "c");
            Assert.Equal(new[] { "a b.bin", "img/c.png" }, Paths(ImportAssetFiles.Collect(model, File.ReadAllBytes(model))));
        }
    }

    [Fact]
    public void UsdaAssetPathsAndTheirOwnReferencesAreCollected()
    {
        using (var folders = new TempFolders())
        {
            // room.usda's own @./floor.png@ resolves from parts/, so it is reported as
            // parts/floor.png after the stage's own paths.
            var model = folders.File("u/stage.usda", "#usda 1.0\ndef \"Room\" (references = @parts/room.usda@) {}\nasset tex = @./tex.png@\n");
            folders.File("u/parts/room.usda", "#usda 1.0\nasset floor = @./floor.png@\n");
            folders.File("u/tex.png", "t");
            folders.File("u/parts/floor.png", "f");
            Assert.Equal(new[] { "parts/room.usda", "tex.png", "parts/floor.png" }, Paths(ImportAssetFiles.Collect(model, File.ReadAllBytes(model))));
        }
    }

    /// <summary>
    /// A parent-relative path, a rooted path and a drive path are refused with
    /// InvalidOperationException, while an allowed but absent file gives FileNotFoundException.
    /// </summary>
    [Theory]
    [InlineData("mtllib ../outside.mtl", typeof(InvalidOperationException))]
    [InlineData("mtllib /etc/passwd", typeof(InvalidOperationException))]
    [InlineData("mtllib C:/models/a.mtl", typeof(InvalidOperationException))]
    [InlineData("mtllib missing.mtl", typeof(FileNotFoundException))]
    public void UnsafeOrMissingDependenciesAreRefused(string line, Type error)
    {
        using (var folders = new TempFolders())
        {
            // outside.mtl really exists, so the ../ case is refused because of where it points,
            // not because the file is missing.
            folders.File("outside.mtl", "");
            var model = folders.File("m/a.obj", line + "\n");
            Assert.IsType(error, Record.Exception(() => ImportAssetFiles.Collect(model, File.ReadAllBytes(model))));
        }
    }
}
