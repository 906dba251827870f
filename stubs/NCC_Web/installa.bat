@echo off
rem Stand-in del pacchetto (stubs/NCC_Web): scrive soltanto che cosa fa quello vero.
echo Regola del firewall per la porta, avvio automatico e avvio del server NCC.
