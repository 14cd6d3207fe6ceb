/*
 * Enums for where content comes from and what kind it is.
 */
namespace Iptv.Models;

public enum SourceType { Xtream, M3u }

public enum ContentKind { Live, Movie, Series }
