/*
 * Builds the room lists shown in the navigator's sections and the sub-lines under each room card.
 * LoadLookingFor fetches per-room "looking for" labels into lookingForByRoom, and ConnectRoomIds
 * and LookingLine combine that map with launchRows. PopulateSectionRooms starts that fetch and the
 * news headline load, then filters, sorts and renders the rooms. Because the fetch is
 * asynchronous, a first render uses whatever the map already holds, and RepaintSections redraws
 * once the response arrives. GetRoomProject keeps a 60-second per-room cache. The palette and
 * ordering helpers key off fixed official owner ids and room names.
 */
using System;
using System.Collections.Generic;
using NorsaVia.Room;
using NorsaVia.Network;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    public partial class NavigatorUI : MonoBehaviour
    {
        /// <summary>Loads looking_for per room from the projects table.</summary>
        void LoadLookingFor()
        {
            var client=SupabaseClient.Instance;
            if(client==null||!client.IsConfigured||lookingForLoading)return;
            // Skips the request if fewer than RoomRowHeight seconds of unscaled time have passed
            // since the last response or failure, because both callbacks stamp lookingForAt.
            if(Time.unscaledTime-lookingForAt<RoomRowHeight)return;
            // Blocks overlapping requests until one of the two callbacks clears the flag.
            lookingForLoading=true;
            client.RawGet(
                "projects?select=room_id,looking_for&looking_for=neq.%7B%7D&limit=200",
                json=>{
                    lookingForLoading=false;
                    lookingForAt=Time.unscaledTime;
                    try{
                        // JsonUtility cannot parse a top-level JSON array, so the response is
                        // wrapped as the items field of an object.
                        var wrapped="{\"items\":"+json+"}";
                        var parsed=JsonUtility.FromJson<LookingRowList>(wrapped);
                        // The map is cleared only after parsing succeeds, so a parse exception
                        // keeps the previous labels.
                        lookingForByRoom.Clear();
                        if(parsed?.items!=null)
                            foreach(var r in parsed.items)
                                if(r!=null&&!string.IsNullOrEmpty(r.room_id)&&r.looking_for!=null&&r.looking_for.Length>0)
                                    lookingForByRoom[r.room_id]=r.looking_for;
                    }catch(Exception ex){Debug.LogWarning("[Connect] Could not read looking-for: "+ex.Message);}
                    // Runs even after a parse error, so sections redraw with the kept or new data.
                    RepaintSections();
                },
                _=>{lookingForLoading=false;lookingForAt=Time.unscaledTime;});
        }

        /// <summary>Rooms that should show under Connect/Help (projects table + optional launch posts).</summary>
        HashSet<string> ConnectRoomIds()
        {
            // A room qualifies if it appears in either source; the set removes duplicates.
            var ids=new HashSet<string>(lookingForByRoom.Keys);
            if(launchRows!=null)
                foreach(var row in launchRows)
                    if(row!=null&&row.looking_for!=null&&row.looking_for.Length>0&&!string.IsNullOrEmpty(row.room_id))
                        ids.Add(row.room_id);
            return ids;
        }

        string LookingLine(RoomData room)
        {
            string[] labels=null;
            if(room!=null&&!string.IsNullOrEmpty(room.id))
            {
                // Labels from the projects table take priority; the first launch row with labels
                // for the same room is the fallback.
                lookingForByRoom.TryGetValue(room.id, out labels);
                if((labels==null||labels.Length==0)&&launchRows!=null)
                    foreach(var row in launchRows)
                        if(row!=null&&row.room_id==room.id&&row.looking_for!=null&&row.looking_for.Length>0)
                        {
                            labels=row.looking_for;
                            break;
                        }
            }
            // ConnectLabels gets the room and possibly null labels; an empty result means no
            // sub-line is shown.
            var list=RoomSections.ConnectLabels(room, labels);
            if(list.Count==0)return null;
            return "Looking for: "+string.Join(", ",list);
        }

        void PopulateSectionRooms(RectTransform content, RoomSection section, bool searching)
        {
            if(!searching&&section==RoomSection.News)
                LoadNewsHeadlines();
            if(!searching&&section==RoomSection.Connect)
            {
                LoadLookingFor();
                var fp=GlassKit.SecondaryButton(content,"Find people",()=>{
                    // The search includes inactive objects; if no FriendsUI exists, the click does
                    // nothing.
                    var friends=UnityEngine.Object.FindFirstObjectByType<FriendsUI>(FindObjectsInactive.Include);
                    friends?.OpenFindPeople();
                },GlassKit.Amber,32f,"See who is open to mentoring, collabs, testing or a chat");
                fp.go.name="FindPeopleButton";
                fp.button.image.sprite=GlassKit.ChipSprite;
                fp.go.AddComponent<LayoutElement>().preferredHeight=32f;
                GlassKit.Spacer(content,4f);
            }

            // Search text is passed only while searching, and the Connect id set is rebuilt on
            // every populate.
            var section_rooms=RoomSections.Filter(
                section,
                publicRooms,
                searching?searchText:null,
                newsAnchorRoomIds,
                ConnectRoomIds());
            // The tag filter runs after the section filter.
            section_rooms.RemoveAll(r=>!MatchesTagFilter(r));

            if(!searching&&(section==RoomSection.Hangout||section==RoomSection.News))
                section_rooms.Sort((a,b)=>{
                    if(a.present_now!=b.present_now)
                        return b.present_now.CompareTo(a.present_now);
                    return OfficialCafeRoomOrder(a.name).CompareTo(OfficialCafeRoomOrder(b.name));
                });

            // The message is chosen by priority: a search miss first, then active tags in Hangout,
            // then a message for the section.
            if(section_rooms.Count==0)
            {
                string empty;
                if(searching)
                    empty="No rooms match “"+searchText+"”.";
                else if(selectedTags.Count>0&&section==RoomSection.Hangout)
                    empty="No rooms with these tags.";
                else
                    empty=section switch{
                        RoomSection.Connect=>"Nobody is asking for help right now. Check back soon, or find people to talk to.",
                        RoomSection.News=>"The news rooms are quiet right now.",
                        _=>"No rooms here yet.",
                    };
                ListNote(content,empty,GlassKit.Muted);
                return;
            }

            foreach(var room in section_rooms)
            {
                string sub=null;
                Color? subCol=null;

                // The news check comes first, so a news room shown under Connect or in a search
                // gets its headline, not a looking-for line.
                if(RoomSections.IsNewsRoom(room,newsAnchorRoomIds))
                {
                    sub=HeadlineFor(room);
                    subCol=GlassKit.Muted;
                }
                else if(section==RoomSection.Connect||searching)
                {
                    sub=LookingLine(room);
                    subCol=GlassKit.AmberHover;
                }

                CreateRoomCard(content,room,false,sub,subCol);
            }

            UIListMotion.FadeInStaggered(content);
        }

        void GetRoomProject(string roomId,Action<SupabaseClient.ProjectData> cb)
        {
            if(string.IsNullOrEmpty(roomId)){cb(null);return;}
            // Each cache entry holds the project and its fetch time. A null project returned by a
            // successful call is cached as well, while failures are not cached and retry on the
            // next call.
            if(projectCache.TryGetValue(roomId,out var cached)
                &&Time.unscaledTime-cached.Item2<60f)
            {cb(cached.Item1);return;}
            var client=SupabaseClient.Instance;
            if(client==null||!client.IsConfigured){cb(null);return;}
            client.GetProject(roomId,
                project=>{projectCache[roomId]=(project,Time.unscaledTime);cb(project);},
                _=>cb(null));
        }

        static int RoomPalette(RoomData room)
        {
            if(room==null)return 0;
            // The three official owner ids map to fixed palettes 0, 1 and 3. Other rooms get a
            // stable index from their id, or from their name when the id is null.
            if(room.owner_id=="norsavia-official-cozy")return 0;
            if(room.owner_id=="norsavia-official-bar")return 1;
            if(room.owner_id=="norsavia-official-reading")return 3;
            return GlassKit.StablePalette(room.id??room.name);
        }

        static bool IsOfficialCafeRoom(RoomData room)
        {
            if(room==null)return false;
            // Any owner id with this prefix counts as official, not only the three ids with fixed
            // palettes.
            return room.owner_id!=null&&room.owner_id.StartsWith("norsavia-official-");
        }

        static int OfficialCafeRoomOrder(string name)
        {
            if(string.Equals(name,"The Plaza",StringComparison.OrdinalIgnoreCase))return 0;
            if(string.Equals(name,"The Cozy Corner",StringComparison.OrdinalIgnoreCase))return 1;
            if(string.Equals(name,"The Coffee Bar",StringComparison.OrdinalIgnoreCase))return 2;
            return 3;
        }

        static string RoomSubLine(RoomData room)
        {
            var parts=new List<string>();
            // Owner names are hidden for official rooms. A description is flattened to one line.
            // Tags are used only when there is no description, capped at three parts in total, so
            // an owner name leaves room for two tags.
            if(!IsOfficialCafeRoom(room)&&!string.IsNullOrEmpty(room.owner_name))
                parts.Add(room.owner_name);
            if(!string.IsNullOrWhiteSpace(room.description))
                parts.Add(room.description.Trim().Replace("\n"," "));
            else if(room.tags!=null)
            {
                foreach(var t in room.tags)
                {
                    if(string.IsNullOrEmpty(t))continue;
                    if(parts.Count>=3)break;
                    parts.Add(SubTagLabel(t));
                }
            }
            // With nothing else to show, occupancy is used instead, for example "3/8 online".
            if(parts.Count==0)return $"{room.present_now}/{room.max_players} online";
            return string.Join(" · ", parts);
        }
    }
}
