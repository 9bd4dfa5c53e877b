@echo off
echo Installation du nouveau lanceur (serveur de remplacement) : rien a installer.
pause
