-- The map's script: one arrow at the plank and a grenade over the roots.
MelvolinEditorConfigure([[{
 "Events":[
  {"Id":1,"Name":"flecha","Type":"arrow","X":-10,"Y":25,"VelocityX":40,"Start":1},
  {"Id":2,"Name":"granada","Type":"grenade","X":30,"Y":30,"Start":1,"Fuse":0.5}
 ]
}]])
