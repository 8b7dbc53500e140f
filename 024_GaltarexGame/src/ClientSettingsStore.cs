/*
 * Loads and saves the client section of a JSON settings file. Load takes window size and
 * fullscreen from the given config and only the directory from the file, falling back to the boot
 * directory. TrySave writes all four values into the file's client object and keeps any other
 * keys.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galtarex.Contracts;

namespace Galtarex.Game;

public static class ClientSettingsStore{
    public static string DefaultPath=>Path.Combine(AppContext.BaseDirectory,"galtarex.config.json");

    public static ClientSettings Load(string path,GaltarexClientConfig config,string bootDirectory){
        var directory=bootDirectory;
        try{
            // Any read, parse or type error, such as a directory stored as a number, is swallowed
            // by the filter below and leaves bootDirectory in place.
            if(File.Exists(path)&&JsonNode.Parse(File.ReadAllText(path)) is JsonObject root){
                var saved=root["client"]?["directory"]?.GetValue<string>();
                // A saved value of "  maps " becomes "maps"; blank or whitespace-only values are
                // ignored.
                if(!string.IsNullOrWhiteSpace(saved))directory=saved.Trim();
            }
        }catch(Exception exception) when(exception is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException){}
        return new ClientSettings(config.WindowWidth,config.WindowHeight,config.Fullscreen,directory);
    }

    public static string? TrySave(string path,ClientSettings settings){
        try{
            JsonObject root;
            if(File.Exists(path))
                root=JsonNode.Parse(File.ReadAllText(path)) as JsonObject?? new JsonObject();
            else root=new JsonObject();
            if(root["client"] is not JsonObject client){
                client=new JsonObject();
                root["client"]=client;
            }
            client["windowWidth"]=settings.WindowWidth;
            client["windowHeight"]=settings.WindowHeight;
            client["fullscreen"]=settings.Fullscreen;
            client["directory"]=settings.Directory;
            File.WriteAllText(path,root.ToJsonString(new JsonSerializerOptions{WriteIndented=true}));
            // Null means success; a failure returns a message instead of throwing.
            return null;
        }catch(Exception exception) when(exception is IOException or JsonException or UnauthorizedAccessException){
            return "could not save galtarex.config.json: "+exception.Message;
        }
    }
}
